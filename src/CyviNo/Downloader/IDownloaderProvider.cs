/*
 * Contract for a download source: open a stream over a whole resource or one byte range, or read
 * its remote file information.
 */
using System.IO;

namespace CyviNo.Downloader
{
    public interface IDownloaderProvider
    {
        Stream CreateStream(DownloaderResourceBase resource);
        Stream CreateStream(DownloaderResourceBase resource, long startPosition, long endPosition);
        RemoteContentInfo GetFileInfo(DownloaderResourceBase resource);
    }
}
