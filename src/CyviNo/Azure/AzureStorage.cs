/*
 * Talks to Azure Blob storage. InitializeAccount builds credentials, an HTTPS account and a blob
 * client, and InitializeContainerByName needs that client; a container can also be set straight
 * from a shared access signature URI. Downloads and uploads go through AzureFileStream, and its
 * per-chunk events become percentage progress through ReportProgress and ProgressChanged. Most
 * failures are written to the inherited text log and returned as false or null. DownloadBlobs runs
 * two parallel passes over the same blobs: it first fetches metadata and then downloads. Both
 * passes keep shared counters under one lock and stop on CancellationToken.
 */
using CyviNo.Delegates;
using CyviNo.Interfaces;
using CyviNo.IO;
using CyviNo.Log;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CyviNo.Azure
{
    public class AzureStorage : TextLog2, IReportProgress, ICancellable
    {
        #region Events

        // IReportProgress
        public event ProgressReportDelegate ProgressChanged;

        #endregion

        #region Interfaces

        // IReportProgress
        public void ReportProgress(long current, long total, bool indeterminate, string message)
        {
            // Copying to a local is not done here, so the event is raised only when at least one
            // handler is attached at the time of the check.
            if (ProgressChanged != null)
            {
                ProgressChanged(current, total, indeterminate, message);
            }
        }

        // ICancellable
        public CancellationToken CancellationToken { get; set; }

        #endregion

        #region Public Members

        // Properties
        public StorageCredentials StorageCredentials { get; private set; }
        public CloudStorageAccount StorageAccount { get; private set; }
        public CloudBlobClient Client { get; private set; }
        public CloudBlobContainer Container { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Calls Resources.LoadWindowsAzureStorage before any storage object can be built, and sets
        /// the title that the inherited log uses.
        /// </summary>
        public AzureStorage() : base()
        {
            Resources.LoadWindowsAzureStorage();
            LogTitle = "BBAZURE";
        }

        #endregion

        #region Destructor

        ~AzureStorage()
        {

        }

        #endregion

        #region Public

        // Account
        public bool InitializeAccount(string accountName, string keyValue)
        {
            // Uninitialize the account
            Uninitialize();
            // Validate the input
            if (string.IsNullOrEmpty(accountName))
            {
                Write(TextLog2.LogLevels.ERROR, "Error initializing Azure Storage Account: The provided Account Name is NULL or empty.");
                return false;
            }
            if (string.IsNullOrEmpty(keyValue))
            {
                Write(TextLog2.LogLevels.ERROR, "Error initializing Azure Storage Account: The provided Key is NULL or empty.");
                return false;
            }
            // Initialize the account
            try
            {
                StorageCredentials = new StorageCredentials(accountName, keyValue);
                // The true argument makes the account use HTTPS endpoints.
                StorageAccount = new CloudStorageAccount(StorageCredentials, true);
                Client = StorageAccount.CreateCloudBlobClient();
            }
            catch (System.Exception e)
            {
                // Clears whatever was assigned before the exception, so a failed call never leaves
                // credentials without a client.
                Uninitialize();
                Write(TextLog2.LogLevels.ERROR, "Error initializing Azure Storage Account: " + e.Message);
                return false;
            }
            return true;
        }

        // Container
        public bool InitializeContainerByName(string name)
        {
            // Empty any existing Container
            Container = null;
            // Validate the input
            if (Client == null)
            {
                Write(TextLog2.LogLevels.ERROR, "Error initializing Container: The Client is NULL.");
                return false;
            }
            if (string.IsNullOrEmpty(name))
            {
                Write(TextLog2.LogLevels.ERROR, "Error initializing Container: The provided Container Name is NULL or empty.");
                return false;
            }
            // Initialize the Container
            try
            {
                // GetContainerReference only builds a local reference. A container that does not
                // exist is not detected here, only when a later call reaches the service.
                Container = Client.GetContainerReference(name);
            }
            catch (System.Exception e)
            {
                Container = null;
                Write(TextLog2.LogLevels.ERROR, "Error retrieving Container reference: " + e.Message);
                return false;
            }
            // Return
            return true;
        }
        /// <summary>
        /// Does not use Client, so it works without InitializeAccount. The argument must be a full
        /// container URI carrying its token. A string that is not a valid URI makes the Uri
        /// constructor throw, and the method then returns false.
        /// </summary>
        public bool InitializeContainerBySharedAccountSignature(string sas)
        {
            // Empty any existing Container
            Container = null;
            // Validate the input
            if (string.IsNullOrEmpty(sas))
            {
                Write(TextLog2.LogLevels.ERROR, "Error initializing Container: The provided Shared Account Signature is NULL or empty.");
                return false;
            }
            // Initialize the Container
            try
            {
                Container = new CloudBlobContainer(new System.Uri(sas));
            }
            catch (System.Exception e)
            {
                Container = null;
                Write(TextLog2.LogLevels.ERROR, "Error retrieving Container reference: " + e.Message);
                return false;
            }
            // Return
            return true;
        }

        // Blob
        public void DownloadBlob(CloudBlockBlob blob, string path, ProgressReportDelegate progressReportDelegate)
        {
            // A null or missing blob returns without creating a file or reporting anything. Exists
            // makes a call to the service.
            if (blob != null && blob.Exists())
            {
                try
                {
                    // Loads Properties.Length, which sizes the target file and is the total for
                    // progress.
                    blob.FetchAttributes();
                    using (AzureFileStream stream = new AzureFileStream(path, FileMode.Create, FileAccess.Write, blob.Properties.Length))
                    {
                        // This overload reports raw byte counts, running total against blob
                        // length, while the boolean overload reports a percentage out of 100.
                        stream.ProgressChanged += delegate (long bytesTransferred, long bytesTransferredTotal, long bytesTotal, System.TimeSpan elapsed)
                        {
                            if (progressReportDelegate != null)
                            {
                                progressReportDelegate(
                                    bytesTransferredTotal,
                                    bytesTotal,
                                    false,
                                    Utilities.CalculateFileCopyProgress((long)elapsed.TotalMilliseconds, bytesTransferredTotal, bytesTotal)
                                );
                            }
                        };
                        blob.DownloadToStream(stream);
                    }
                }
                catch (System.Exception e)
                {
                    throw e;
                }
            }
        }
        /// <summary>
        /// Same download as the overload above. Here problems are logged and returned as false, and
        /// progress goes to this object's ProgressChanged event rather than to a caller's delegate.
        /// </summary>
        public bool DownloadBlob(CloudBlockBlob blob, string destinationPath)
        {
            // Validate the input
            if (blob == null)
            {
                Write(TextLog2.LogLevels.ERROR, "Error downloading blob: The provided blob is NULL.");
                return false;
            }
            if (!blob.Exists())
            {
                Write(TextLog2.LogLevels.ERROR, "Error downloading blob: The provided blob does not exist.");
                return false;
            }
            // Downlaod the blob
            try
            {
                blob.FetchAttributes();
                using (AzureFileStream stream = new AzureFileStream(destinationPath, FileMode.Create, FileAccess.Write, blob.Properties.Length))
                {
                    stream.ProgressChanged += delegate (long bytesTransferred, long bytesTransferredTotal, long bytesTotal, System.TimeSpan elapsed)
                    {
                        // The current value is passed as a percentage, so the total is fixed at
                        // 100.
                        ReportProgress(
                            Math.Percentage(bytesTransferredTotal, bytesTotal),
                            100,
                            false,
                            Utilities.CalculateFileCopyProgress((long)elapsed.TotalMilliseconds, bytesTransferredTotal, bytesTotal)
                        );
                    };
                    blob.DownloadToStream(stream);
                }
            }
            catch (System.Exception e)
            {
                Write(TextLog2.LogLevels.ERROR, "Error downloading blob: " + e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Each key is a blob and its value is the local file path. With concurrent set, up to
        /// MAXIMUM_PARALLEL_DOWNLOADS blobs are handled at once; otherwise one at a time. A null or
        /// empty dictionary returns true without logging.
        /// </summary>
        public bool DownloadBlobs(Dictionary<CloudBlockBlob, string> blobs, bool concurrent)
        {
            // Variables
            bool result = true;
            // Return if no blobs are provided
            if (blobs == null || blobs.Count < 1)
            {
                return result;
            }
            // Variables
            object threadLock = new object();
            // Display he header
            Write("Files to download:\t\t" + blobs?.Count);
            // Get the attributes of the block blobs
            int blobCount = blobs.Count;
            int count = 0;
            long bytesToDownload = 0;
            try
            {
                // First pass: fetches each blob's size to build the combined total. If the token
                // is cancelled, Parallel.ForEach throws OperationCanceledException, which is
                // handled below.
                Parallel.ForEach(blobs, new ParallelOptions { MaxDegreeOfParallelism = concurrent ? MAXIMUM_PARALLEL_DOWNLOADS : 1, CancellationToken = CancellationToken }, kvp =>
                {
                    try
                    {
                        // Uses exponential backoff with a 60-second delta and at most 5 attempts.
                        // A failure is only logged and the loop goes on. Blobs whose Length is -1
                        // are then left out of the byte total and skipped in the second pass.
                        kvp.Key.FetchAttributes(null, new BlobRequestOptions { RetryPolicy = new ExponentialRetry(TimeSpan.FromSeconds(60), 5), ServerTimeout = null });
                    }
                    catch (System.Exception e)
                    {
                        Write(TextLog2.LogLevels.WARNING, string.Format("Error retrieving metadata: {0} ({1})", kvp.Key.Name, e.Message));
                    }
                    lock (threadLock)
                    {
                        // Counts every blob, including those whose fetch failed, so the metadata
                        // percentage still reaches 100. For example, 4 blobs give the percentages
                        // of 1, 2, 3 and 4 out of 4.
                        count++;
                        if (kvp.Key.Properties.Length != -1)
                        {
                            bytesToDownload += kvp.Key.Properties.Length;
                        }
                        // The shared count and total are read under the same lock, so reports from
                        // parallel workers arrive in order.
                        int currentPercentage = Math.Percentage(count, blobs.Count);
                        ReportProgress(currentPercentage, 100, false, string.Format("Retrieving metadata... ({0}, {1}%)", bytesToDownload.CalculateBytesSuffix(), currentPercentage));
                    }
                });
            }
            catch (OperationCanceledException)
            {
                Write("Cancel requested.");
                Write();
                // Restore indent
                RestoreIndent();
                return false;
            }
            // bytesToDownload becomes the denominator for all download progress below.
            Write(string.Format("Total size of downloads:\t{0} ({1})", bytesToDownload, bytesToDownload.CalculateBytesSuffix()));
            Write();
            // Check cancel
            if (CancellationToken.IsCancellationRequested)
            {
                return false;
            }
            // Download the blobs
            long bytesDownloaded = 0;
            int blobsDownloaded = 0;
            // One stopwatch for the whole pass, so the progress text shows the combined rate
            // rather than the rate of one stream.
            Stopwatch s = new Stopwatch();
            s.Start();
            try
            {
                Parallel.ForEach(blobs, new ParallelOptions { MaxDegreeOfParallelism = concurrent ? MAXIMUM_PARALLEL_DOWNLOADS : 1, CancellationToken = CancellationToken }, kvp =>
                {
                    // Validate the input
                    if (kvp.Key.Properties.Length == -1)
                    {
                        Write(TextLog2.LogLevels.ERROR, string.Format("Error downloading blob: The provided blob does not exist. ({0})", kvp.Key.Name));
                        return;
                    }
                    // Download the blob
                    try
                    {
                        // Make sure the destination directory exists
                        FileInfo f = new FileInfo(kvp.Value);
                        // Creates the parent folder, because FileMode.Create makes the file but
                        // not its directories.
                        if (!f.Directory.Exists)
                        {
                            f.Directory.Create();
                        }
                        // Download the blob
                        using (AzureFileStream stream = new AzureFileStream(kvp.Value, FileMode.Create, FileAccess.Write, kvp.Key.Properties.Length))
                        {
                            // Adds the chunk size rather than the stream's running total, because
                            // several streams add into the same shared sum.
                            stream.ProgressChanged += delegate (long bytesTransferred, long bytesTransferredTotal, long bytesTotal, System.TimeSpan elapsed)
                            {
                                lock (threadLock)
                                {
                                    bytesDownloaded += bytesTransferred;
                                    ReportProgress(Math.Percentage(bytesDownloaded, bytesToDownload), 100, false, Utilities.CalculateFileCopyProgress(s.ElapsedMilliseconds, bytesDownloaded, bytesToDownload));
                                }
                            };
                            // The Retrying handler logs every retry the policy makes. Each
                            // download here allows 3 attempts with exponential backoff.
                            OperationContext tc = new OperationContext();
                            tc.Retrying += delegate (object sender, RequestEventArgs e)
                            {
                                Write(TextLog2.LogLevels.WARNING, string.Format("RETRYING:\t\t\t\t{0}", kvp.Key.Name));
                            };
                            kvp.Key.DownloadToStream(stream, null, new BlobRequestOptions { RetryPolicy = new ExponentialRetry(TimeSpan.FromSeconds(60), 3) }, tc);
                        }
                        // The count is raised before the size check, so a blob that fails the
                        // check below is still counted, and result is set false in the catch
                        // instead.
                        lock (threadLock)
                        {
                            blobsDownloaded++;
                        }
                        // Refresh is needed because FileInfo holds the values it read earlier. The
                        // on-disk length is then compared with the blob's length.
                        f.Refresh();
                        if (f.Length != kvp.Key.Properties.Length)
                        {
                            throw new System.Exception(string.Format("Azure file size: {0}, downloaded file size: {1}", kvp.Key.Properties.Length.ToString(), f.Length.ToString()));
                        }
                    }
                    catch (System.Exception e)
                    {
                        Write(TextLog2.LogLevels.ERROR, string.Format("DOWNLOAD FAILED:\t{0} ({1})", kvp.Key.Name, e.Message));
                        // result is only ever set to false, so workers that write it without the
                        // lock cannot turn a failure back into success.
                        result = false;
                    }
                });
            }
            catch (OperationCanceledException)
            {
                Write("Cancel requested.");
                Write();
                // Restore indent
                RestoreIndent();
                return false;
            }
            s.Stop();
            Write();
            Write("Files downloaded:\t\t" + blobsDownloaded);
            Write(string.Format("Total size downloaded:\t\t{0} ({1})", bytesDownloaded, bytesDownloaded.CalculateBytesSuffix()));
            // Example: with 3 blobs where one was skipped for a length of -1, blobsDownloaded is
            // 2, not 3, so the run reports false even if every attempted file succeeded.
            if (blobsDownloaded != blobCount || bytesDownloaded != bytesToDownload)
            {
                Write(TextLog2.LogLevels.ERROR, "One or more files was not downloaded completely.");
                result = false;
            }
            Write();
            // Return
            return result;

        }
        /// <summary>
        /// Needs Container to be set. If it is null, the resulting exception is caught below,
        /// logged, and the method returns false.
        /// </summary>
        public bool UploadBlob(string fileName, string blobName)
        {
            // Validate the input
            if (string.IsNullOrEmpty(fileName))
            {
                Write(TextLog2.LogLevels.ERROR, "Error uploading blob: The provided file name is NULL or empty.");
                return false;
            }
            if (string.IsNullOrEmpty(blobName))
            {
                Write(TextLog2.LogLevels.ERROR, "Error uploading blob: The provided blob name is NULL or empty.");
                return false;
            }
            if (!System.IO.File.Exists(fileName))
            {
                Write(TextLog2.LogLevels.ERROR, "Error uploading blob: The requested file does not exist.");
                return false;
            }
            // Upload the blob
            try
            {
                // Opened read-only, so the stream is not resized, and the file's current length
                // becomes the progress total.
                using (AzureFileStream stream = new AzureFileStream(fileName, FileMode.Open, FileAccess.Read, new FileInfo(fileName).Length))
                {
                    stream.ProgressChanged += delegate (long bytesTransferred, long bytesTransferredTotal, long bytesTotal, System.TimeSpan elapsed)
                    {
                        ReportProgress(
                            Math.Percentage(bytesTransferredTotal, bytesTotal),
                            100,
                            false,
                            Utilities.CalculateFileCopyProgress((long)elapsed.TotalMilliseconds, bytesTransferredTotal, bytesTotal)
                        );
                    };
                    // UploadFromStream pulls data through stream.Read, and each read raises the
                    // progress above. The upload replaces any blob of the same name.
                    Container.GetBlockBlobReference(blobName).UploadFromStream(stream);
                }
            }
            catch (System.Exception e)
            {
                Write(TextLog2.LogLevels.ERROR, "Error uploading blob: " + e.Message);
                return false;
            }
            // Return
            return true;
        }

        // Metadata
        public System.Collections.Generic.IDictionary<string, string> GetMetadata(CloudBlockBlob blob)
        {
            // Validate the input
            if (blob == null)
            {
                Write(TextLog2.LogLevels.ERROR, "Error retrieving metadata: The provided metadata blob is NULL.");
                return null;
            }
            // Retrieve the metadata
            try
            {
                blob.FetchAttributes();
                // Returns the blob's live Metadata dictionary. SetMetadata fetches it again before
                // sending, so edits made here and not sent are dropped.
                return blob.Metadata;
            }
            catch (System.Exception e)
            {
                Write(TextLog2.LogLevels.ERROR, "Error retrieving metadata: " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Empty values are rejected, so this method can add or change a key but cannot set one to
        /// empty.
        /// </summary>
        public bool SetMetadata(CloudBlockBlob blob, string key, string value)
        {
            // Validate the input
            if (blob == null)
            {
                Write(TextLog2.LogLevels.ERROR, "Error setting metadata: The provided blob is NULL.");
                return false;
            }
            if (string.IsNullOrEmpty(key))
            {
                Write(TextLog2.LogLevels.ERROR, "Error setting metadata: The provided metadata key is NULL or empty.");
                return false;
            }
            if (string.IsNullOrEmpty(value))
            {
                Write(TextLog2.LogLevels.ERROR, "Error setting metadata: The provided metadata value is NULL or empty.");
                return false;
            }
            // Set the metadata
            try
            {
                // The stored metadata is fetched first, because SetMetadata sends the whole local
                // set and replaces what is stored; the key is then added or updated.
                blob.FetchAttributes();
                blob.Metadata[key] = value;
                blob.SetMetadata();
            }
            catch (System.Exception e)
            {
                Write(TextLog2.LogLevels.ERROR, "Error setting metadata: " + e.Message);
                return false;
            }
            // Return
            return true;
        }

        #endregion

        #region Private

        /// <summary>
        /// Clears all four references together, so no client or container is left from an earlier
        /// account.
        /// </summary>
        private void Uninitialize()
        {
            StorageCredentials = null;
            StorageAccount = null;
            Client = null;
            Container = null;
        }

        /// <summary>
        /// Caps the parallel workers in both passes of DownloadBlobs, only when concurrent is true.
        /// </summary>
        private static int MAXIMUM_PARALLEL_DOWNLOADS = 8;

        #endregion
    }
}
