namespace CyviNo.IO
{
    public static class Directory
    {
        /// <summary>
        /// Deletes every empty folder below path, deepest first; path itself stays.
        /// </summary>
        public static void DeleteEmptyDirectories(string path)
        {
            foreach (string directory in System.IO.Directory.GetDirectories(path))
            {
                DeleteEmptyDirectories(directory);
                if (System.IO.Directory.GetFileSystemEntries(directory).Length == 0)
                {
                    System.IO.Directory.Delete(directory);
                }
            }
        }
    }
}
