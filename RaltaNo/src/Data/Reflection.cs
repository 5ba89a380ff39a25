using System;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using RaltaNo.Common;

namespace RaltaNo.Data
{
    public static class Reflection
    {
        /// <summary>
        /// The provider file of the settings that CreateObject reads.
        /// </summary>
        public const string SettingFile = "~/App_Data/RaltaNo/setting.xml";

        /// <summary>
        /// Sets the public writable properties named by the keys, converted to their types.
        /// </summary>
        public static void SetProperty(object obj, IDictionary table)
        {
            foreach (DictionaryEntry entry in table)
                SetProperty(obj, entry.Key.ToString(), entry.Value);
        }

        public static void SetProperty(object obj, NameValueCollection values)
        {
            foreach (string key in values.AllKeys)
            {
                if (key != null)
                    SetProperty(obj, key, values[key]);
            }
        }

        private static void SetProperty(object obj, string name, object value)
        {
            PropertyInfo property = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite)
                return;
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (value != null && !type.IsInstanceOfType(value))
                value = Convert.ChangeType(value, type);
            property.SetValue(obj, value, null);
        }

        /// <summary>
        /// Creates the object that the setting name names in the settings file, handing it that
        /// setting as its Provider when it is a ReferProvider; null when there is no such setting.
        /// </summary>
        public static object CreateObject(string name, object[] args)
        {
            Provider provider = ProviderConfiguration.GetProviderFile(Utility.MapPath(SettingFile)).Providers[name] as Provider;
            if (provider == null)
                return null;
            object obj = Activator.CreateInstance(Type.GetType(provider.Type, true), args);
            ReferProvider refer = obj as ReferProvider;
            if (refer != null)
                refer.Provider = provider;
            return obj;
        }
    }
}
