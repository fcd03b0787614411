// Stand-in for the Windows VDS service loader (the coclass of IVdsServiceLoader): the service it
// hands out sees the disks attached in the stand-in host.
using System;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
    public class VdsServiceLoader : IVdsServiceLoader
    {
        public void LoadService(string machineName, out IVdsService vdsService)
        {
            throw new NotImplementedException("The VDS service comes with the stand-in host's disks");
        }
    }
}
