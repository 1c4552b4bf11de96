using System;
using System.Diagnostics;

namespace CyviNo.IO
{
    public static class File
    {
        /// <summary>
        /// The file version of an executable; null when the file does not exist, 0.0.0.0 when it
        /// has no version resource.
        /// </summary>
        public static Version GetFileVersion(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
    }
}
