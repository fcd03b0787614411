using System;

namespace MountToolLib
{
    /// <summary>
    /// Event args for <see cref="IMountToolService.RequestUnexposeMountable"/>
    /// </summary>
    [Serializable]
    public class UnexposeMountableEventArgs : System.EventArgs
    {
        private Guid taskId;
        private IMountable mountable;
        private bool force;
        private bool isHandled;

        /// <summary>
        /// Task identifier.
        /// </summary>
        public Guid TaskId { get { return taskId; } }

        /// <summary>
        /// Mountable that will be unexposed.
        /// </summary>
        public IMountable Mountable { get { return mountable; } }

        /// <summary>
        /// True to force unexposing.
        /// </summary>
        public bool Force { get { return force; } set { force = value; } }

        /// <summary>
        /// If this is false an exception (OpenFileException or ExposeMountableException) will be thrown, otherwise the exception is handled.
        /// </summary>
        public bool IsHandled { get { return isHandled; } set { isHandled = value; } }

        /// <summary>
        /// Constructs new UnexposeMountableEventArgs.
        /// </summary>
        /// <param name="taskId">Task identifier.</param>
        /// <param name="mountable">Mountable that will be unexposed.</param>
        /// <param name="force">True to force unexposing.</param>
        public UnexposeMountableEventArgs(Guid taskId, IMountable mountable, bool force)
        {
            this.taskId = taskId;
            this.mountable = mountable;
            this.force = force;
            // Starts unhandled, so the exception is thrown unless a handler sets IsHandled.
            isHandled = false;
        }
    }
}
