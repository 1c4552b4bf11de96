using System;
using System.IO;
using System.Security.Cryptography;

namespace CyviNo.Azure
{
    public static class Utilities
    {
        /// <summary>
        /// Progress text of a copy: bytes done of the total, the percentage and the average speed.
        /// </summary>
        public static string CalculateFileCopyProgress(long elapsedMilliseconds, long bytesTransferred, long bytesTotal)
        {
            long bytesPerSecond = elapsedMilliseconds > 0 ? bytesTransferred * 1000 / elapsedMilliseconds : 0;
            return string.Format("{0} of {1} ({2}%) at {3}/s",
                IO.Utilities.CalculateBytesSuffix(bytesTransferred),
                IO.Utilities.CalculateBytesSuffix(bytesTotal),
                Math.Percentage(bytesTransferred, bytesTotal),
                IO.Utilities.CalculateBytesSuffix(bytesPerSecond));
        }
        /// <summary>
        /// Base64 MD5 of a file's content, the form a blob's Properties.ContentMD5 holds.
        /// </summary>
        public static string MD5Hash(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = System.IO.File.OpenRead(path))
            {
                return Convert.ToBase64String(md5.ComputeHash(stream));
            }
        }
    }
}
