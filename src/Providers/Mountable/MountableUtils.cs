/*
 * Decides whether an API is allowed from a string value under the preferences base key in HKLM. A
 * value whose lowercase form does not start with "t" disallows it, so "True" allows and "false" or
 * "0" do not. A missing or empty value, or any exception while reading, leaves it allowed.
 */
using System;
using WelmeVio.Win32;
using Microsoft.Win32;

namespace MountToolLib.Providers.Mountable
{
    public static class MountableUtils
    {
        public static bool CheckRegistryForAllowedAPI( string regEntry )
        {
            bool result = true;
            try
            {
                var check = RegistryKeyEx.GetStringValue(RegistryHive.LocalMachine, WelmeVio.Preferences.BasicPreferences.GetInstance().BackupAssistBaseKey, regEntry);
                if (!String.IsNullOrEmpty(check))
                {
                    if (!check.ToLower().StartsWith("t"))
                    {
                        result = false;
                    }
                }
            }
            catch
            {
            }
            return result;
        }
    }
}
