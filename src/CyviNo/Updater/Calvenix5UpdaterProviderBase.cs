/*
 * Base for the CALVENIX 5 updater. InitResource reads the license key and package path from
 * BbRegistry, builds the temp folders under Program Files\CALVENIX, and takes the info and
 * download hosts from UpdateManager settings, throwing if any value is empty. The other methods
 * rely on those fields. GetExeVersion and GetExeUrl send the license key to UpdaterService.
 * DownloadFromQueue runs the downloaders one by one, checking each file's CRC, retrying on a
 * mismatch and reporting progress weighted by bytes. The move and copy helpers map each downloaded
 * path into a repository folder. CleanUp removes the updates temp folder and then hands off to the
 * base class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviNo.Downloader;

namespace CyviNo.Updater
{
    public class Calvenix5UpdaterProviderBase : UpdaterProviderBase, IUpdaterProvider
    {
        public BbRegistry _bbRegistry;
        protected string _licenseKey;
        protected string _packagePath;
        protected string _calvenixFolder;
        protected string _tempFolder;
        protected string _updatesTempFolder;
        protected string _infoHost;
        protected string _downloadmirror;

        /// <summary>
        /// Treats an empty string the same as null and throws NullReferenceException with the given
        /// message, so InitResource stops at the first missing value.
        /// </summary>
        protected void CheckIsNullOrEmpty(string str, string message)
        {
            if (string.IsNullOrEmpty(str))
            {
                throw new NullReferenceException(message);
            }
        }

        /// <summary>
        /// Must run before the URL, download and cleanup methods, since they read the fields set
        /// here. The registry values are checked first, so a missing license key fails before the
        /// host settings are read.
        /// </summary>
        public override void InitResource(UpdaterResourceBase resource)
        {
            _bbRegistry = new BbRegistry();

            _licenseKey = _bbRegistry.LicenseKey;
            CheckIsNullOrEmpty(_licenseKey, "License key cannot be null");

            _packagePath = _bbRegistry.RepositoryPath;
            CheckIsNullOrEmpty(_packagePath, "Package path cannot be null");

            _calvenixFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CALVENIX");
            CheckIsNullOrEmpty(_calvenixFolder, "Package cannot be null");

            _tempFolder = Path.Combine(_calvenixFolder, "temp");
            CheckIsNullOrEmpty(_tempFolder, "temp folder cannot be null");

            _updatesTempFolder = Path.Combine(_tempFolder, "updates");
            CheckIsNullOrEmpty(_updatesTempFolder, "Updater temp folder cannot be null");

            _infoHost = UpdateManager.Instance.Settings.GetInfoHostURL();
            CheckIsNullOrEmpty(_infoHost, "Info host cannot be null");

            _downloadmirror = UpdateManager.Instance.Settings.GetDownloadHostURL();
            CheckIsNullOrEmpty(_downloadmirror, "Download host cannot be null");
        }

        public override void CleanUp(UpdaterResourceBase resource)
        {
            var info = new DirectoryInfo(_updatesTempFolder);
            if (info.Exists)
            {
                info.Delete(true);
            }

            base.CleanUp(resource);
        }

        protected UpdaterService.ProductType ProductType
        {
            get { return UpdaterService.ProductType.CALVENIX5; }
        }

        /// <summary>
        /// Asks UpdaterService for the exe version, passing the caller's current version and the
        /// license key, and returns whatever comes back without checking it.
        /// </summary>
        protected string GetExeVersion(string myVersion)
        {
            var latestVersion = UpdaterService.Instance.GetUdbVersion(UpdaterService.UDBType.Exe, ProductType, myVersion,
                _licenseKey);

            return latestVersion;
        }

        protected Uri GetExeUrl(string softwareVersion)
        {
            if (string.IsNullOrEmpty(softwareVersion))
            {
                throw new ArgumentNullException("softwareVersion", "The exe dat format failed to find verion information.");
            }

            // A null or empty answer from the service makes this method return null rather than
            // throw, so callers must check for null.
            var url = UpdaterService.Instance.GetUdbUrl(UpdaterService.UDBType.Exe, UpdaterService.ProductType.CALVENIX5, softwareVersion, _licenseKey);

            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            var relativeUri = new Uri(url);

            // has to, because the url could be from the services host
            relativeUri = new Uri(new Uri(_infoHost), relativeUri.PathAndQuery);

            return relativeUri;
        }

        public enum UpdateFileType
        {
            DriverUpdate, SoftwareUpdate, SelfUpdate
        }

        protected IList<string> DownloadFromQueue(IList<Downloader.Downloader> downloadQueue, UpdateFileType downloadType)
        {
            // A file is downloaded at most six times: the first attempt plus five retries counted
            // by tryTimes. After that, FailedToDownloadException is thrown.
            const int maxCyviNoDownloadRetryTimes = 5;

            IList<string> resultFilePath = new List<string>(downloadQueue.Count());

            // Progress is weighted by compressed length across the whole queue. With files of 100
            // and 300 bytes, finishing the first reports 25%, and 150 bytes into the second
            // reports (100+150)/400 = 62.5%.
            var totalFilesLength = downloadQueue.Sum(o => o.Resource.CompressedFileLength);
            long alreadyDownloadedBytes = 0;

            foreach (var downloader in downloadQueue)
            {
                var tryTimes = 0;
                var needGetAgain = false;

                // The lambda captures alreadyDownloadedBytes, so it always sees the total of the
                // files finished before this one.
                EventHandler progressAction = (s, e) =>
                {
                    var progressPercent = (double)(alreadyDownloadedBytes + downloader.BytesRead) / totalFilesLength;
                    this.OnUpdateProgress(UpdaterSteps.DownloadingDriverUpdates, progressPercent * 100,
                        string.Format("Downloading new {1} files ... {0:P}", progressPercent, downloadType == UpdateFileType.DriverUpdate ? "driver" : "software"));
                };

                downloader.ProgressChanged += progressAction;

                var downloadResource = (S3DownloadResource)downloader.Resource;
                do
                {
                    needGetAgain = false;

                    // A destination file that already exists with the expected CRC counts as done
                    // and is not downloaded again. An existing file with the wrong CRC is
                    // downloaded again.
                    if (!(File.Exists(downloader.DestinationFilePath) &&
                          CRC32.GetFileCrc(downloader.DestinationFilePath) == (uint)downloadResource.CompressedCRC))
                    {
                        downloader.Start();

                        // Compares the file that Start left at the destination with the expected
                        // CRC. On a mismatch the loop returns to the existence check, which fails
                        // again and restarts the download.
                        if (downloadResource.CompressedCRC != CRC32.GetFileCrc(downloader.DestinationFilePath))
                        {
                            var msg = "CRC mismatch with the file. URL: " + downloadResource.RemoteUrl;
                            if (tryTimes < maxCyviNoDownloadRetryTimes)
                            {
                                needGetAgain = true;
                                tryTimes++;
                            }
                            else
                            {
                                throw new FailedToDownloadException(msg, downloadResource.RemoteUrl.ToString());
                            }
                        }
                    }
                } while (needGetAgain);

                // Adds the expected compressed length rather than BytesRead, so a file skipped
                // because its CRC already matched still moves progress forward by its full size.
                alreadyDownloadedBytes += downloadResource.CompressedFileLength;
                resultFilePath.Add(downloader.DestinationFilePath);
                OnUpdateProgress(
                    UpdaterSteps.DownloadingDriverUpdates,
                    (((double)alreadyDownloadedBytes) / totalFilesLength) * 100,
                    string.Format("Downloading new {1} files ... {0:P}", (double)alreadyDownloadedBytes / totalFilesLength, downloadType == UpdateFileType.DriverUpdate ? "driver" : "software")
                    );
                // Each downloader is disposed once its file has been counted. The returned list
                // holds the destination paths in queue order.
                downloader.Dispose();
            }

            return resultFilePath.ToList();
        }



        protected void MoveDownloadedFilesToRepository(IList<string> downloadedFileList, string downloadFolder, string repositoryFolder)
        {
            var fileCount = downloadedFileList.Count();
            for (int i = 0; i < fileCount; i++)
            {
                string downloadedFile = downloadedFileList[i];

                // Progress is computed from i before the move, so three files report 0%, 33% and
                // 67%. This method never reports 100%.
                double progressPercent = ((double)i / fileCount);

                var targetFilePath = downloadedFile.Replace(downloadFolder, repositoryFolder);

                TryMoveFile(downloadedFile, targetFilePath);

                OnUpdateProgress(UpdaterSteps.InstallingDriverUpdates, progressPercent * 100,
                    string.Format("Moving files to CALVENIX repository folder ... {0:P}", progressPercent));
            }
        }

        protected void CopyDownloadedFilesToRepository(IList<string> downloadedFileList, string downloadFolder, string repositoryFolder, bool forceOverWrite)
        {
            var fileCount = downloadedFileList.Count();
            for (int i = 0; i < fileCount; i++)
            {
                string downloadedFile = downloadedFileList[i];

                double progressPercent = ((double)i / fileCount);

                var targetFilePath = downloadedFile.Replace(downloadFolder, repositoryFolder);

                // An existing target is left alone unless forceOverWrite is set, but progress is
                // still reported for skipped files. The target directory is created first because
                // File.Copy does not create folders.
                if (!File.Exists(targetFilePath) || forceOverWrite)
                {
                    var folder = Path.GetDirectoryName(targetFilePath);
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }

                    File.Copy(downloadedFile, targetFilePath, forceOverWrite);
                }

                OnUpdateProgress(UpdaterSteps.InstallingDriverUpdates, progressPercent*100,
                    string.Format("Copying files to CALVENIX repository folder ... {0:P}", progressPercent));
            }
        }
    }
}
