using System;

namespace CyviNo.Downloader
{
    /// <summary>
    /// A remote file to download: its address and its size as stored.
    /// </summary>
    public abstract class DownloaderResourceBase
    {
        public Uri RemoteUrl { get; set; }
        public long CompressedFileLength { get; set; }
    }

    /// <summary>
    /// A file on the download mirrors, with the CRC-32 of its stored (compressed) content.
    /// </summary>
    public class S3DownloadResource : DownloaderResourceBase
    {
        public long CompressedCRC { get; set; }
    }

    /// <summary>
    /// What the server says of a remote file.
    /// </summary>
    public class RemoteContentInfo
    {
        public long Length { get; set; }
    }
}
