// Stand-in for the maker's WelmeVio.Settings: persists the [Setting] fields of an object graph
// with binary serialization, one file per settings key in the stand-in host's settings folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using WelmeVio.Logging;

namespace WelmeVio.Settings
{
    [Flags]
    public enum ClassSectionType
    {
        None = 0,
        Setting = 0x1,
        Persistent = 0x2,
        UserSpecific = 0x4,
        Confidential = 0x8,
        Hex = 0x10,
        ClassStaticSection = 0x20,
        BackupProductSetting = 0x40,
        Providers = 0x80,
        MapHistory = 0x100,
        All = 0x1FF
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ClassSettingAttribute : Attribute
    {
        public ClassSettingAttribute(ClassSectionType sectionType) { }
    }

    /// <summary>Marks an instance field that is persisted.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SettingAttribute : Attribute { }

    /// <summary>Marks the field whose value names the settings file.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class KeySettingAttribute : Attribute { }

    /// <summary>Read from old data, never written again.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ObsoleteSettingAttribute : Attribute { }

    /// <summary>Marks a field that is deliberately not persisted.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NonSettingAttribute : Attribute { }

    [Serializable]
    public class SettingsBase : ISerializable, IDeserializationCallback
    {
        public SettingsBase() { }

        protected SettingsBase(SerializationInfo info, StreamingContext context)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (SerializationEntry entry in info)
            {
                values[entry.Name] = entry.Value;
            }
            foreach (FieldInfo field in SettingFields(GetType(), true))
            {
                object value;
                if (values.TryGetValue(SettingName(field), out value))
                {
                    field.SetValue(this, value);
                }
            }
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (saving != null && saving != this)
            {
                SaveSettings();
            }
            BeforeSerialization();
            foreach (FieldInfo field in SettingFields(GetType(), false))
            {
                info.AddValue(SettingName(field), field.GetValue(this), field.FieldType);
            }
        }

        /// <summary>Runs before the fields are written, for this object and every nested one.</summary>
        protected virtual void BeforeSerialization() { }

        /// <summary>Runs once the whole graph is loaded.</summary>
        public virtual void OnDeserialization(object sender) { }

        /// <summary>The object whose file is being written; an object saved inside it runs SaveSettings and writes no file.</summary>
        [ThreadStatic]
        private static SettingsBase saving;

        protected virtual void SaveSettings()
        {
            if (saving != null)
            {
                return;
            }
            saving = this;
            try
            {
                string file = SettingsFile;
                string temp = file + ".tmp";
                using (FileStream stream = File.Create(temp))
                {
                    new BinaryFormatter().Serialize(stream, this);
                }
                File.Copy(temp, file, true);
                File.Delete(temp);
            }
            finally
            {
                saving = null;
            }
        }

        protected void LoadSettings()
        {
            string file = SettingsFile;
            if (!File.Exists(file))
            {
                return;
            }
            object loaded;
            using (FileStream stream = File.OpenRead(file))
            {
                loaded = new BinaryFormatter().Deserialize(stream);
            }
            if (loaded.GetType() != GetType())
            {
                throw new SerializationException(string.Format("{0} holds a {1}, not a {2}", file, loaded.GetType(), GetType()));
            }
            foreach (FieldInfo field in SettingFields(GetType(), true))
            {
                field.SetValue(this, field.GetValue(loaded));
            }
            OnDeserialization(this);
        }

        protected void DeleteSettings()
        {
            File.Delete(SettingsFile);
        }

        protected void LoadSettingsDirectFromFile()
        {
            LoadSettings();
        }

        protected void SaveSettingsDirectToFile()
        {
            SaveSettings();
        }

        public void LogDebug(string message)
        {
            EventLog.LogDebug(GetType().Name, message);
        }

        public void LogDebug(string title, string message)
        {
            EventLog.LogDebug(GetType().Name, title + ": " + message);
        }

        public void LogError(ErrorLevel level, string code, string message, Exception exception)
        {
            EventLog.LogError(level, GetType().Name, code, message, exception);
        }

        public void LogError(ErrorLevel level, string code, string message, Exception exception, string details)
        {
            EventLog.LogError(level, GetType().Name, code, message + " - " + details, exception);
        }

        public void LogError(ErrorLevel level, string code, string message, string details)
        {
            EventLog.LogError(level, GetType().Name, code, message + " - " + details, null);
        }

        /// <summary>The [KeySetting] field's value, or the type name while it is empty.</summary>
        private string SettingsFile
        {
            get
            {
                string key = GetType().Name;
                foreach (FieldInfo field in SettingFields(GetType(), false))
                {
                    string value = field.GetValue(this) as string;
                    if (field.IsDefined(typeof(KeySettingAttribute), false) && !string.IsNullOrEmpty(value))
                    {
                        key = value;
                    }
                }
                return System.IO.Path.Combine(HostMachine.Folder("settings"), key + ".settings");
            }
        }

        private static string SettingName(FieldInfo field)
        {
            return field.DeclaringType.Name + "." + field.Name;
        }

        private static IEnumerable<FieldInfo> SettingFields(Type type, bool includeObsolete)
        {
            for (Type t = type; t != null && t != typeof(SettingsBase); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(SettingAttribute), false) || (includeObsolete && field.IsDefined(typeof(ObsoleteSettingAttribute), false)))
                    {
                        yield return field;
                    }
                }
            }
        }
    }
}
