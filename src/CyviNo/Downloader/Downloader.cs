using System;
using System.IO;

namespace CyviNo.Downloader
{
    /// <summary>
    /// Fetches one resource into a file through the HTTP IDownloaderProvider, raising
    /// ProgressChanged as the bytes arrive.
    /// </summary>
    public class Downloader : IDisposable
    {
        #region Events

        public event EventHandler ProgressChanged;

        #endregion

        #region Fields

        private readonly IDownloaderProvider provider = new HttpDownloaderProvider();

        #endregion

        #region Public Members

        public DownloaderResourceBase Resource { get; private set; }
        public string DestinationFilePath { get; private set; }
        public long BytesRead { get; private set; }

        #endregion

        #region Constructor

        public Downloader(DownloaderResourceBase resource, string destinationFilePath)
        {
            Resource = resource;
            DestinationFilePath = destinationFilePath;
        }

        #endregion

        #region Public

        /// <summary>
        /// Downloads the whole resource into DestinationFilePath, making its folder and replacing
        /// a file already there; returns when it is done.
        /// </summary>
        public void Start()
        {
            BytesRead = 0;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DestinationFilePath)));
            using (Stream input = provider.CreateStream(Resource))
            using (FileStream output = File.Create(DestinationFilePath))
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    BytesRead += read;
                    ProgressChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Nothing stays open between downloads, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
