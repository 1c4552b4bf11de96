using System.IO;
using System.Net;

namespace CyviNo.Downloader
{
    /// <summary>
    /// Reads remote files over HTTP(S). An HTTP error status throws WebException.
    /// </summary>
    public class HttpDownloaderProvider : IDownloaderProvider
    {
        public Stream CreateStream(DownloaderResourceBase resource)
        {
            return WebRequest.Create(resource.RemoteUrl).GetResponse().GetResponseStream();
        }

        /// <summary>
        /// The bytes from startPosition to endPosition, both included (an HTTP Range request).
        /// </summary>
        public Stream CreateStream(DownloaderResourceBase resource, long startPosition, long endPosition)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(resource.RemoteUrl);
            request.AddRange(startPosition, endPosition);
            return request.GetResponse().GetResponseStream();
        }

        public RemoteContentInfo GetFileInfo(DownloaderResourceBase resource)
        {
            WebRequest request = WebRequest.Create(resource.RemoteUrl);
            request.Method = "HEAD";
            using (WebResponse response = request.GetResponse())
            {
                return new RemoteContentInfo { Length = response.ContentLength };
            }
        }
    }
}
