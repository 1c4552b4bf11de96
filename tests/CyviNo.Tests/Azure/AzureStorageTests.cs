/*
 * Tests AzureStorage against the shared Azurite server. StorageWithBlobs prepares a fresh
 * container through a SAS address and uploads random files, and each test then downloads, lists or
 * tags those blobs. Failures are checked through the returned bool and through Logged, which looks
 * for a matching error line in LogBuffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CyviNo.Azure;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace CyviNo.Tests.Azure
{
    /// <summary>
    /// Joins the collection that AzuriteCollection defines, so xUnit passes in the one
    /// AzuriteServer it started for the collection and runs these tests one after another rather
    /// than in parallel.
    /// </summary>
    [Collection("Azurite")]
    public class AzureStorageTests
    {
        private readonly AzuriteServer server;

        public AzureStorageTests(AzuriteServer server)
        {
            this.server = server;
        }

        private static bool Logged(AzureStorage storage, string text)
        {
            return storage.LogBuffer.ToArray().Any(line => line.Contains("ERROR: ") && line.Contains(text));
        }

        /// <summary>
        /// An AzureStorage on a new container reached by its SAS address, holding the given blobs.
        /// </summary>
        private AzureStorage StorageWithBlobs(TempFolder folder, params string[] names)
        {
            AzureStorage storage = new AzureStorage();
            // The "N" format gives 32 lowercase hex digits, so every call makes a new container of
            // 33 lowercase characters and tests never see each other's blobs.
            Assert.True(storage.InitializeContainerBySharedAccountSignature(server.SharedAccessSignature(server.CreateContainer("c" + Guid.NewGuid().ToString("N")))));
            foreach (string name in names)
            {
                // The size grows with the name: "a.bin" gives 5000 + 5 × 1000 = 10000 bytes and
                // "sub/bb.bin" 15000. Seeding Random with the length makes the content repeatable,
                // though names of equal length get equal bytes.
                byte[] content = new byte[5000 + name.Length * 1000];
                new Random(name.Length).NextBytes(content);
                // On failure, the assertion message shows the whole log.
                Assert.True(storage.UploadBlob(folder.File("upload-" + name, content), name), string.Join("\n", storage.LogBuffer));
            }
            return storage;
        }

        [Fact]
        public void AccountAndContainerByNameBuildReferencesAndLogEmptyInput()
        {
            AzureStorage storage = new AzureStorage();

            Assert.False(storage.InitializeContainerByName("drivers"));
            Assert.True(Logged(storage, "Error initializing Container: The Client is NULL."));
            Assert.False(storage.InitializeAccount("", "a2V5"));
            Assert.True(Logged(storage, "The provided Account Name is NULL or empty."));
            Assert.False(storage.InitializeAccount("account", null));
            Assert.True(Logged(storage, "The provided Key is NULL or empty."));

            Assert.True(storage.InitializeAccount("account", "a2V5"));
            Assert.False(storage.InitializeContainerByName(""));
            Assert.True(Logged(storage, "The provided Container Name is NULL or empty."));
            Assert.True(storage.InitializeContainerByName("drivers"));
            // The reference is built from the account name and the default public blob endpoint,
            // so this test needs no server.
            Assert.Equal("https://account.blob.core.windows.net/drivers", storage.Container.Uri.ToString());
        }

        [Fact]
        public void ContainerBySasUploadsAndDownloadsBlobs()
        {
            using (TempFolder folder = new TempFolder())
            {
                AzureStorage storage = StorageWithBlobs(folder, "a.bin");
                Assert.False(new AzureStorage().InitializeContainerBySharedAccountSignature(""));
                Assert.False(storage.UploadBlob(folder.File("missing.bin"), "missing.bin"));
                Assert.True(Logged(storage, "Error uploading blob: The requested file does not exist."));
                CloudBlockBlob blob = storage.Container.GetBlockBlobReference("a.bin");

                List<long> percentages = new List<long>();
                storage.ProgressChanged += (current, total, indeterminate, message) => percentages.Add(current);
                Assert.True(storage.DownloadBlob(blob, folder.File("one.bin")));
                // The last progress report of a whole download is 100.
                Assert.Equal(100, percentages.Last());

                string progress = null;
                // The overload with its own callback receives text messages, and the last one
                // includes the percentage.
                storage.DownloadBlob(blob, folder.File("two.bin"), (current, total, indeterminate, message) => progress = message);
                Assert.Contains("(100%)", progress);

                byte[] uploaded = File.ReadAllBytes(folder.File("upload-a.bin"));
                Assert.Equal(uploaded, File.ReadAllBytes(folder.File("one.bin")));
                Assert.Equal(uploaded, File.ReadAllBytes(folder.File("two.bin")));

                // A blob reference that names nothing on the server fails with its own log line; a
                // null blob also returns false.
                Assert.False(storage.DownloadBlob(storage.Container.GetBlockBlobReference("none.bin"), folder.File("none.bin")));
                Assert.True(Logged(storage, "Error downloading blob: The provided blob does not exist."));
                Assert.False(storage.DownloadBlob(null, folder.File("none.bin")));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DownloadBlobsBringsEveryBlobIntoItsFolder(bool concurrent)
        {
            using (TempFolder folder = new TempFolder())
            {
                // Names with slashes land in nested folders under down/, so the download has to
                // create those folders.
                string[] names = { "a.bin", "sub/bb.bin", "sub/deeper/ccc.bin" };
                AzureStorage storage = StorageWithBlobs(folder, names);
                Dictionary<CloudBlockBlob, string> blobs = names.ToDictionary(name => storage.Container.GetBlockBlobReference(name), name => folder.File("down/" + name));

                Assert.True(storage.DownloadBlobs(blobs, concurrent));
                foreach (string name in names)
                {
                    Assert.Equal(File.ReadAllBytes(folder.File("upload-" + name)), File.ReadAllBytes(folder.File("down/" + name)));
                }

                // One missing blob makes the whole call false: its error is logged with the blob
                // name in parentheses, followed by a summary line.
                blobs.Add(storage.Container.GetBlockBlobReference("missing.bin"), folder.File("down/missing.bin"));
                Assert.False(storage.DownloadBlobs(blobs, concurrent));
                Assert.True(Logged(storage, "Error downloading blob: The provided blob does not exist. (missing.bin)"));
                Assert.True(Logged(storage, "One or more files was not downloaded completely."));
            }
        }

        [Fact]
        public void DownloadBlobsStopsWhenCancelled()
        {
            using (TempFolder folder = new TempFolder())
            {
                AzureStorage storage = StorageWithBlobs(folder, "a.bin");
                // The token is already cancelled, so nothing is fetched, the target file is never
                // created, and the log ends with the cancel line.
                storage.CancellationToken = new CancellationToken(true);

                Assert.False(storage.DownloadBlobs(new Dictionary<CloudBlockBlob, string> { { storage.Container.GetBlockBlobReference("a.bin"), folder.File("down.bin") } }, true));
                Assert.Contains(storage.LogBuffer, line => line.EndsWith("Cancel requested."));
                Assert.False(File.Exists(folder.File("down.bin")));
            }
        }

        [Fact]
        public void MetadataIsSetAndReadBack()
        {
            using (TempFolder folder = new TempFolder())
            {
                AzureStorage storage = StorageWithBlobs(folder, "a.bin");

                Assert.True(storage.SetMetadata(storage.Container.GetBlockBlobReference("a.bin"), "Version", "1.2.3.4"));
                Assert.Equal("1.2.3.4", storage.GetMetadata(storage.Container.GetBlockBlobReference("a.bin"))["Version"]);
                Assert.True(storage.SetMetadata(storage.Container.GetBlockBlobReference("a.bin"), "Label", "DB-26-01-15"));
                Assert.True(storage.SetMetadata(storage.Container.GetBlockBlobReference("a.bin"), "Version", "1.2.3.5"));
                IDictionary<string, string> metadata = storage.GetMetadata(storage.Container.GetBlockBlobReference("a.bin"));
                Assert.Equal("DB-26-01-15", metadata["Label"]);
                Assert.Equal("1.2.3.5", metadata["Version"]);

                // An empty value is refused instead of being stored.
                Assert.False(storage.SetMetadata(storage.Container.GetBlockBlobReference("a.bin"), "Label", ""));
                Assert.True(Logged(storage, "The provided metadata value is NULL or empty."));
                // Metadata of a missing blob comes back as null, and an error is logged.
                Assert.Null(storage.GetMetadata(storage.Container.GetBlockBlobReference("missing.bin")));
                Assert.True(Logged(storage, "Error retrieving metadata: "));
            }
        }
    }
}
