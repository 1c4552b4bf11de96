using System;

namespace CyviNo.Downloader
{
    /// <summary>
    /// A file that could not be downloaded intact, with its address.
    /// </summary>
    public class FailedToDownloadException : Exception
    {
        public string Url { get; private set; }

        public FailedToDownloadException(string message, string url) : base(message)
        {
            Url = url;
        }
    }
}
