/*
 * Declares an empty class with no members, state or behavior.
 */
using MountToolLib.Providers.VSS;
using MountToolLib.Providers.VHD;
using WelmeVio.IO;

namespace MountToolLib.Providers.SystemBackup
{
    public class SystemBackupInformationProvider
    {
    }
}
