/*
 * Read-only value that reports a virtual disk operation's percentage and whether the operation has
 * finished. Both setters are private, so only the constructor fills them, and nothing checks the
 * percentage's range.
 */
namespace Medo.IO
{
    using System.Runtime.CompilerServices;

    public struct VirtualDiskOperationProgress
    {
        private int progressPercentage;
        private bool isDone;

        public VirtualDiskOperationProgress(int progressPercentage, bool isDone)
        {
            // Assigning a default value to this first marks every field as assigned, which C#
            // requires in a struct constructor before the property setters below may be called.
            this = new VirtualDiskOperationProgress();
            this.ProgressPercentage = progressPercentage;
            this.IsDone = isDone;
        }

        public int ProgressPercentage
        {
            get
            {
                return this.progressPercentage;
            }
            private set
            {
                this.progressPercentage = value;
            }
        }

        public bool IsDone
        {
            get
            {
                return this.isDone;
            }
            private set
            {
                this.isDone = value;
            }
        }
    }
}
