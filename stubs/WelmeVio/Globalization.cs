// Stand-in for the maker's WelmeVio.Globalization. No translations are installed here, so every
// [LocalizedSetting] field keeps the default text written in the code.
using System;

namespace WelmeVio.Globalization
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class LocalizedSettingAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class LocalizedSettingVerificationAttribute : Attribute
    {
        public LocalizedSettingVerificationAttribute(int parameterCount, params string[] extra)
        {
        }
    }

    public static class LocalizedSettings
    {
        /// <summary>
        /// Fills the type's [LocalizedSetting] fields from the installed translation. None is
        /// installed on this host, so every field keeps the default text it was declared with.
        /// </summary>
        public static void Load(Type type)
        {
        }
    }
}
