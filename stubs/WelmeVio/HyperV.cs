// Stand-in for the maker's WelmeVio.HyperV and WelmeVio.WMI (Hyper-V's WMI classes reached through
// a dynamic WMI object); the disk images are read from the files themselves.
using System.ComponentModel;

namespace WelmeVio.WMI
{
    /// <summary>The WMI object of class T on this machine.</summary>
    public static class WMIDynamicObject<T> where T : new()
    {
        public static T Instance
        {
            get { return new T(); }
        }
    }
}

namespace WelmeVio.HyperV
{
    /// <summary>Hyper-V's image management service; a path "X:\..." is one of drive X:'s folder.</summary>
    public class Msvm_ImageManagementService
    {
        /// <summary>The image's settings; ParentPath is empty for an image with no parent.</summary>
        public Msvm_VirtualHardDiskSettingData GetVirtualHardDiskSettingData(string path)
        {
            string parent;
            try
            {
                bool exists;
                parent = HostMachine.ToDrivePath(HostVhd.ParentOf(HostMachine.ToHostPath(path), out exists));
            }
            catch (Win32Exception e)
            {
                if (e.NativeErrorCode != HostVhd.ErrorInvalidParameter)
                {
                    throw;
                }
                parent = "";
            }
            return new Msvm_VirtualHardDiskSettingData { ParentPath = parent };
        }
    }

    public class Msvm_VirtualHardDiskSettingData
    {
        public string ParentPath { get; internal set; }
    }
}
