using System.Reflection;

namespace CyviNo.Azure
{
    public static class Resources
    {
        /// <summary>
        /// Loads the storage client assembly, so a missing one fails here rather than at the first
        /// storage call.
        /// </summary>
        public static void LoadWindowsAzureStorage()
        {
            Assembly.Load("Microsoft.WindowsAzure.Storage");
        }
    }
}
