namespace CyviNo.IO
{
    public static class Utilities
    {
        private static readonly string[] BYTES_SUFFIXES = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// Formats a byte count with the largest binary suffix that keeps it at 1 or more, e.g. "1.5 MB".
        /// </summary>
        public static string CalculateBytesSuffix(this long bytes)
        {
            return CalculateBytesSuffix((double)bytes);
        }
        public static string CalculateBytesSuffix(double bytes)
        {
            int suffix = 0;
            while (System.Math.Abs(bytes) >= 1024 && suffix < BYTES_SUFFIXES.Length - 1)
            {
                bytes /= 1024;
                suffix++;
            }
            return string.Format("{0:0.##} {1}", bytes, BYTES_SUFFIXES[suffix]);
        }
    }
}
