/*
 * Event data holding a list of file paths and a settable OverWrite flag.
 */
namespace MountToolLib
{
    using WelmeVio.Traverser;
    using System;
    using System.Collections.Generic;

    public class FilesToBeWrittenWarningEventArgs : EventArgs
    {
        public List<Path> FileList;
        public bool OverWrite;
    }
}
