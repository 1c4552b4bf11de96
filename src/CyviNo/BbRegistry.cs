/*
 * Reads the license key and repository path from the registry on every property access, with
 * nothing cached.
 */
using Microsoft.Win32;

namespace CyviNo
{
    /// <summary>
    /// The product's values under HKEY_LOCAL_MACHINE\SOFTWARE\CyviNo\CALVENIX, read when asked
    /// for; null where a value is not there.
    /// </summary>
    public class BbRegistry
    {
        #region Fields

        /// <summary>
        /// The path is relative to HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string REGISTRY_KEY_PATH = @"SOFTWARE\CyviNo\CALVENIX";

        #endregion

        #region Public Members

        public string LicenseKey
        {
            get
            {
                return GetValue("LicenseKey");
            }
        }
        public string RepositoryPath
        {
            get
            {
                return GetValue("RepositoryPath");
            }
        }

        #endregion

        #region Private

        private static string GetValue(string name)
        {
            // OpenSubKey gives null for a missing key, so key?. yields null. The "as string" turns
            // a value of a non-string kind, such as a DWORD, into null as well.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_PATH))
            {
                return key?.GetValue(name) as string;
            }
        }

        #endregion
    }
}
