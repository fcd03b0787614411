// Stand-in for the maker's WelmeVio.HyperV and WelmeVio.WMI (Hyper-V's WMI classes reached through
// a dynamic WMI object); the disk images are read from the files themselves.
using System;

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
    public class Msvm_ImageManagementService
    {
        public Msvm_VirtualHardDiskSettingData GetVirtualHardDiskSettingData(string path)
        {
            throw new NotImplementedException("Msvm_ImageManagementService comes with the engine-hosted parts");
        }
    }

    public class Msvm_VirtualHardDiskSettingData
    {
        public string ParentPath { get; internal set; }
    }
}
