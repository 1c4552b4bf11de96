using System;
using System.Linq;
using CyviNo.Enumerations;
using CyviNo.Log;
using Microsoft.WindowsAzure.Storage.Blob;

namespace CyviNo.Azure
{
    /// <summary>
    /// The CALVENIX cloud: CALVENIXPrep builds, UDBs and driver files in blob containers. Each
    /// CALVENIXPrep and UDB blob lies under its release channel ("Stable/x86/...",
    /// "Stable/amd64/...", "Stable/..." for UDBs) and carries "Version" metadata, a UDB also its
    /// "Label"; the driver files lie at their repository paths under URI_DRIVERFILES.
    /// </summary>
    public class CALVENIXBlobManager : AzureStorage
    {
        #region Settings

        /// <summary>
        /// The container of the CALVENIXPrep builds; a SAS query may follow.
        /// </summary>
        public static string URI_CALVENIXPREP { get; set; } = "https://calvenix.updates.example/calvenixprep";
        /// <summary>
        /// The container of the UDBs; a SAS query may follow.
        /// </summary>
        public static string URI_UDB { get; set; } = "https://calvenix.updates.example/udb";
        /// <summary>
        /// The container of the driver files, read anonymously.
        /// </summary>
        public static string URI_DRIVERFILES { get; set; } = "https://calvenix.updates.example/drivers";

        #endregion

        #region Public

        public CloudBlockBlob CALVENIXPrep_X86_GetLatestBlob(ReleaseChannels releaseChannel)
        {
            return GetLatestBlob(URI_CALVENIXPREP, releaseChannel + "/x86/");
        }
        public CloudBlockBlob CALVENIXPrep_AMD64_GetLatestBlob(ReleaseChannels releaseChannel)
        {
            return GetLatestBlob(URI_CALVENIXPREP, releaseChannel + "/amd64/");
        }
        public CloudBlockBlob UDB_GetLatestBlob(ReleaseChannels releaseChannel)
        {
            return GetLatestBlob(URI_UDB, releaseChannel + "/");
        }
        /// <summary>
        /// The blob's "Version" metadata, or null when it has none.
        /// </summary>
        public Version GetBlobVersion(CloudBlockBlob blob)
        {
            string value;
            Version version;
            if (blob == null || !blob.Metadata.TryGetValue("Version", out value) || !Version.TryParse(value, out version))
            {
                return null;
            }
            return version;
        }

        #endregion

        #region Private

        /// <summary>
        /// The blob under prefix with the highest "Version", listed with its properties and
        /// metadata; null, logged, when there is none or the container cannot be read.
        /// </summary>
        private CloudBlockBlob GetLatestBlob(string containerUri, string prefix)
        {
            if (!InitializeContainerBySharedAccountSignature(containerUri))
            {
                return null;
            }
            try
            {
                CloudBlockBlob blob = Container.ListBlobs(prefix, true, BlobListingDetails.Metadata).OfType<CloudBlockBlob>().OrderByDescending(GetBlobVersion).FirstOrDefault();
                if (blob == null)
                {
                    Write(TextLog2.LogLevels.ERROR, string.Format("Error retrieving the latest blob: none lies under \"{0}\".", prefix));
                }
                return blob;
            }
            catch (Exception e)
            {
                Write(TextLog2.LogLevels.ERROR, "Error retrieving the latest blob: " + e.Message);
                return null;
            }
        }

        #endregion
    }
}
