/*
 * Holds the process-wide mount tool service plus factory methods for VHD and snapshot mountables.
 * Instance and RawInstance share one lazily built service, guarded by instanceLock with
 * double-checked locking, and only Instance follows construction with EnsureStatusReflectsReality.
 * ResetInstance rebuilds the service through RawInstance and saves its settings, and
 * SwitchInstance swaps in a service supplied by the caller.
 */
using System.Runtime.CompilerServices;

namespace MountToolLib
{
    using System;
    using MountToolLib.Providers.Mountable;
    using MountToolLib.Providers.Mountable.VHDMountable;

    /// <summary>
    /// Mounttool configuration class.
    /// </summary>
    public class MountToolConfiguration
    {

        /// <summary>
        /// Gets and sets the UITestMode property.
        /// Switches the UI test mode on / off.
        /// </summary>
        public static bool UITestMode {
            get { return Services.MountToolUIServiceUsingSystemBackupInformation.UITestMode; }
            set { Services.MountToolUIServiceUsingSystemBackupInformation.UITestMode = value; }
        }

        public static IMountToolUIService uiInstance = null;
        /// <summary>
        /// Gets an instance of <see cref="IMountToolUIService"/>
        /// </summary>
        public static IMountToolUIService UIInstance { get {  
            if(uiInstance == null) {
                // Reading Instance here creates the shared service if needed; when it implements
                // IMountToolUIService it is returned without being stored in uiInstance, so this
                // test repeats on every call.
                if(Instance is IMountToolUIService) return Instance as IMountToolUIService;
                uiInstance = new Services.MountToolUIServiceUsingSystemBackupInformation();
            }
            return uiInstance; 
        } }
        
        static object instanceLock = new object();

        /// <summary>
        /// Marked volatile so the unlocked null checks read the latest reference assigned under the
        /// lock.
        /// </summary>
        volatile static IMountToolService instance;

        /// <summary>
        /// True only while a constructor runs inside the lock; if that constructor throws, the
        /// finally clears it and instance stays null.
        /// </summary>
        static bool instanceLoading;

        public static  IMountToolService Instance {
            get {
                if(instance == null)
                    lock(instanceLock) {
                        if(instance == null) {
                            try {
                                instanceLoading = true;
                                instance = new Services.MountToolUIServiceUsingSystemBackupInformation();
                            } finally {
                                instanceLoading = false;
                            }
                            // Runs after instance is assigned and instanceLoading is cleared, so
                            // Instance and GetDataChangedActor called from here return this
                            // service.
                            instance.EnsureStatusReflectsReality();
                        }
                    }
                return instance;
            }
        }

        public static  IMountToolService RawInstance {
            get {
                if(instance == null)
                    lock(instanceLock) {
                        if(instance == null) {
                            try {
                                instanceLoading = true;
                                // Builds the service with two false arguments and skips
                                // EnsureStatusReflectsReality.
                                instance = new Services.MountToolUIServiceUsingSystemBackupInformation(false, false);
                            } finally { instanceLoading = false; }
                        }
                    }
                return instance;
            }
        }

        private class DummyDataChangedActor : IDataChangedActor {
            public void DataChangedAction() {}
        }
        
        public static IDataChangedActor GetDataChangedActor() {
            // Returns a no-op actor during construction; calling Instance there would find
            // instance still null and, because lock is reentrant on the same thread, start
            // building another service.
            if(instanceLoading) return new DummyDataChangedActor();
            else return Instance;
        }
        
        public static bool IsVhdApiAvailable {
            // Each capability property builds a fresh ServiceVHDMountable with an empty task id
            // just to read one flag.
            get { return CreateVHDMountable(Guid.Empty).IsApiAvailable; }
        }

        public static bool IsMergeSupported {
            get { return CreateVHDMountable(Guid.Empty).IsMergeSupported; }
        }

        /// <summary>
        /// Creates a new VHD mountable.
        /// </summary>
        public static IVHDMountableCreator CreateVHDMountable(Guid taskId)
        {
            return new ServiceVHDMountable(taskId, new MSAPIMountable());
        }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void ResetInstance()
        {

            if (instance == null) return;
            lock (instanceLock)
            {
                if (instance != null && !instanceLoading)
                {
                    // Clearing the field first makes RawInstance build a new service; the lock is
                    // reentrant, so RawInstance takes it again without blocking.
                    instance = null;
                    instance = RawInstance;
                    var uiService = instance as Services.MountToolUIServiceUsingSystemBackupInformation;
                    if (uiService != null)
                        uiService.SaveSettingsDirectToFile();
                }
            }
        }

        public static bool IsAssignRequired
        {
            get { return CreateVHDMountable(Guid.Empty).IsAssignRequired; }
        }

        public static ISnapshotMountable CreateSnapshotMountable(Guid taskId, IVSSBackupLocationProperties props)
        {
            return new ServiceSnapshotMountable(taskId,
                new SnapshotMountable(props));
        }

        public static IMountToolService SwitchInstance(IMountToolService newService)
        {
            // Installs any service, null included, without calling EnsureStatusReflectsReality,
            // and returns the previous one, which may be null.
            lock(instanceLock) {
                IMountToolService old = instance;
                instance = newService;
                return old;
            }
        }
    }
}
