using System;

namespace MountToolLib
{

    /// <summary>
    /// Event args for <see cref="IMountToolService.RequestExposeMountable"/>
    /// </summary>
    [Serializable]
    public class ExposeMountableEventArgs : EventArgs
    {
        private Guid taskId;
        private IMountable mountable;
        private bool readOnly;
        private bool allowNoPartitions;
        
        /// <summary>
        /// Task identifier.
        /// </summary>
        public Guid TaskId { get { return taskId; } }

        /// <summary>
        /// Mountable to be exposed.
        /// </summary>
        public IMountable Mountable { get { return mountable; }
            // A handler may swap in a different mountable. IsHandled then reports on the new one.
            set { mountable = value; }
        }

        /// <summary>
        /// True if the volume should be marked as read only.
        /// </summary>
        public bool ReadOnly { get { return readOnly; } }

        /// <summary>
        /// This will be true if the event has been handled, false if it hasn't
        /// </summary>
        public bool IsHandled { get { return mountable.IsMounted; } }

        /// <summary>
        /// if true, it's OK to use vhds with zero partitions.
        /// </summary>
        public bool AllowNoPartitions { get { return allowNoPartitions; } }

        /// <summary>
        /// Creates new ExposeMountableEventArgs.
        /// </summary>
        /// <param name="taskId">Task identifier</param>
        /// <param name="mountable">Mountable to be exposed.</param>
        /// <param name="readOnly">True to mark volumes as read only.</param>
		/// <param name="allowNoPartitions">Allow vhds with zero partitions.</param>
        public ExposeMountableEventArgs(Guid taskId, IMountable mountable, bool readOnly, bool allowNoPartitions) {
            this.taskId = taskId;
            this.mountable = mountable;
            this.readOnly = readOnly;
            this.allowNoPartitions = allowNoPartitions;
        }
    }
}
