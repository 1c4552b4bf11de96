/*
 * Gives a test its own uniquely named folder under the temp path, turns relative names into paths
 * inside it, and deletes the folder with its contents on Dispose.
 */
using System;
using System.IO;

namespace CyviNo.Tests
{
    /// <summary>
    /// A fresh folder under the temp path, deleted with everything in it on Dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// Format "N" gives 32 hex digits without dashes, so each instance gets a different folder.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cyvino-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        /// <summary>
        /// Without content, only the path is returned and nothing is created. With content, missing
        /// parent folders are made first, so "sub/b.lzma" works.
        /// </summary>
        public string File(string name, byte[] content = null)
        {
            string path = System.IO.Path.Combine(Path, name);
            if (content != null)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllBytes(path, content);
            }
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
