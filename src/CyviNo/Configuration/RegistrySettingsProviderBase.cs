using Microsoft.Win32;

namespace CyviNo.Configuration
{
    /// <summary>
    /// Keeps each item of a collection as a string value named by its Argument, under one key of
    /// HKEY_LOCAL_MACHINE. A value that is not there leaves the item as it is.
    /// </summary>
    public abstract class RegistrySettingsProviderBase
    {
        #region Public Members

        public string RegistryKeyPath { get; private set; }

        #endregion

        #region Constructor

        protected RegistrySettingsProviderBase(string registryKeyPath)
        {
            RegistryKeyPath = registryKeyPath;
        }

        #endregion

        #region Public

        public void Load(SettingsCollectionBase collection)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath))
            {
                if (key == null)
                {
                    return;
                }
                foreach (SettingsItemBase item in collection.Items)
                {
                    string value = key.GetValue(item.Argument) as string;
                    if (value != null)
                    {
                        item.ValueString = value;
                    }
                }
            }
        }
        public void Save(SettingsCollectionBase collection)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath))
            {
                foreach (SettingsItemBase item in collection.Items)
                {
                    key.SetValue(item.Argument, item.ValueString ?? string.Empty, RegistryValueKind.String);
                }
            }
        }

        #endregion
    }
}
