using System;
using System.Collections.Generic;

namespace MountToolLib
{

    public class BackupLocationPropertiesComparer : IComparer<IBackupLocationProperties>
    {
        /// <summary>
        /// A null sorts before any non-null value; two nulls are equal.
        /// </summary>
        public int Compare(IBackupLocationProperties x, IBackupLocationProperties y)
        {
            if (x == null)
                return y == null ? 0 : -1;
            if (y == null)
                return 1;

            return x.RestorePoint.CompareTo(y.RestorePoint);
        }
    }
}
