/*
 * Resets stale snapshot reference counters once per process. The first Initialize call checks
 * every snapshot GUID held by the counter manager against VSS. It resets each counter whose shadow
 * copy has no exposed directory or cannot be queried. Later calls return at once, and _initialized
 * is set even if the cleanup throws, so the cleanup is not attempted again.
 */
using WelmeVio.Diagnostics;
using WelmeVio.Logging;
using WelmeVio.Replicator;
using WelmeVio.Text;
using System;
using System.Linq;

namespace MountToolLib.Providers.Mountable
{
    using WelmeVio;
    using WelmeVio.RefCountManager;
    using WelmeVio.VSSInterop;
    using System.IO;

    /// <summary>
    /// Provides lazy initialization for the class SnapshotRefCountManager.
    /// </summary>
    public static class SnapshotRefCountManagerInitializer
    {
        private static bool _initialized = false;
        private static bool _initializing = false;
        private static object _lock = new object();

        public static void Initialize()
        {
            // The unlocked read lets callers skip the lock after the first run. The check is
            // repeated inside the lock because two threads can both pass this one.
            if (!_initialized)
            {
                lock(_lock)
                {
                    // The lock is reentrant, so _initializing is what stops a nested call on the
                    // same thread from starting a second cleanup while one is under way.
                    if (!_initialized && !_initializing)
                    {
                        _initializing = true;

                        try
                        {
                            CleanupSnapshotRefCounters();
                        }
                        finally
                        {
                            _initializing = false;
                            // Set in finally, so an exception from the cleanup still reaches the
                            // caller but marks initialization as done.
                            _initialized = true;
                        }
                    }
                }
            }
        }

        private static void CleanupSnapshotRefCounters()
        {
            EventLog.LogMethodStart(string.Format("SnapshotRefCountManagerInitializer in {0}", System.Diagnostics.Process.GetCurrentProcess().ProcessName));

            var snapshotGuids = GuidRefCountManager<SnapshotsRefCountManager>.Instance.GetKeys();
            if(snapshotGuids.Any())
            {
                // The VSS query object is only created when there is at least one counter to
                // check.
                var query = VssFactory.CreateForQuery();
                foreach (var snapshotGuid in snapshotGuids)
                {
                    try
                    {
                        IVssSnapshotProperties snapshotProperties = query.GetSnapshotProperties(snapshotGuid);
                        // A snapshot with a blank exposed name, or whose exposed directory no
                        // longer exists, has its counter reset.
                        if (StringHelper.IsNullOrWhiteSpace(snapshotProperties.ExposedName) || !Directory.Exists(snapshotProperties.ExposedName))
                        {
                            GuidRefCountManager<SnapshotsRefCountManager>.Instance.Reset(snapshotGuid);
                        }
                    }
                    catch (Exception exception)
                    {
                        EventLog.LogError(ErrorLevel.HardError, "CleanupSnapshotRefCounters", "", "", exception);
                        // Whatever is wrong, try to reset the counter.
                        GuidRefCountManager<SnapshotsRefCountManager>.Instance.Reset(snapshotGuid);
                    }
                }
            }

            EventLog.LogMethodEnd("SnapshotRefCountManagerInitializer");
        }
    }
}
