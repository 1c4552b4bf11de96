/*
 * Tests the update provider base through a subclass that exposes its protected members. The tests
 * cover initialising without a licence key, downloading a queue from a local file server with CRC
 * checks and progress events, copying or moving downloaded files into a repository, and removing
 * the temp folder. A further test checks the HTTP provider's ranged reads and size lookups. The
 * Registry collection fixture keeps the registry key written here away from the machine's own
 * registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using CyviNo.Downloader;
using CyviNo.Updater;
using Microsoft.Win32;
using Xunit;

namespace CyviNo.Tests.Updater
{
    [Collection("Registry")]
    public class Calvenix5UpdaterProviderBaseTests
    {
        /// <summary>
        /// Held so a test can delete the CALVENIX key before writing its own values.
        /// </summary>
        private readonly TestRegistry registry;

        public Calvenix5UpdaterProviderBaseTests(TestRegistry registry)
        {
            this.registry = registry;
        }

        /// <summary>
        /// Reaches the provider's protected members; it never sets the licence key.
        /// </summary>
        private class TestUpdater : Calvenix5UpdaterProviderBase
        {
            public string PackagePath { get { return _packagePath; } }
            public string UpdatesTempFolder { set { _updatesTempFolder = value; } }
            /// <summary>
            /// Every download through this helper uses the DriverUpdate file type.
            /// </summary>
            public IList<string> Download(IList<Downloader.Downloader> queue) { return DownloadFromQueue(queue, UpdateFileType.DriverUpdate); }
            public void Move(IList<string> files, string from, string to) { MoveDownloadedFilesToRepository(files, from, to); }
            public void Copy(IList<string> files, string from, string to, bool force) { CopyDownloadedFilesToRepository(files, from, to, force); }
            public Uri ExeUrl(string version) { return GetExeUrl(version); }
        }

        /// <summary>
        /// Registers content on the server under path and queues a download of it to destination.
        /// The expected length and CRC come from the content unless crc overrides the CRC. The
        /// leading slash is trimmed because the path is appended to server.Address.
        /// </summary>
        private static Downloader.Downloader Queued(FileServer server, string path, byte[] content, string destination, long? crc = null)
        {
            server.Files[path] = content;
            return new Downloader.Downloader(new S3DownloadResource
            {
                RemoteUrl = new Uri(server.Address + path.TrimStart('/')),
                CompressedFileLength = content.Length,
                CompressedCRC = crc ?? TestUdb.Crc(content),
            }, destination);
        }

        [Fact]
        public void InitResourceRefusesWithoutALicenceKey()
        {
            // Clearing the key first leaves RepositoryPath as its only value, so no licence key is
            // present.
            registry.DeleteKey(@"SOFTWARE\CyviNo\CALVENIX");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CyviNo\CALVENIX"))
            {
                key.SetValue("RepositoryPath", "/srv/repository");
            }
            TestUpdater updater = new TestUpdater();

            // Initialising without a key throws NullReferenceException with this message and
            // leaves the package path null; an empty version then makes ExeUrl throw
            // ArgumentNullException.
            Assert.Equal("License key cannot be null", Assert.Throws<NullReferenceException>(() => updater.InitResource(new UpdaterResourceBase())).Message);
            Assert.Null(updater.PackagePath);
            Assert.Throws<ArgumentNullException>(() => updater.ExeUrl(""));
        }

        [Fact]
        public void DownloadFromQueueFetchesAndChecksEachFile()
        {
            using (FileServer server = new FileServer())
            using (TempFolder folder = new TempFolder())
            {
                // Seed 1 gives the same 200000 random bytes on every run.
                byte[] first = new byte[200000];
                new Random(1).NextBytes(first);
                byte[] second = System.Text.Encoding.UTF8.GetBytes("second file");
                TestUpdater updater = new TestUpdater();
                List<double> percents = new List<double>();
                updater.UpdateProgress += (sender, args) => percents.Add(args.Percent);

                IList<string> paths = updater.Download(new[] { Queued(server, "/a/first.bin", first, folder.File("down/a/first.bin")), Queued(server, "/second.bin", second, folder.File("down/second.bin")) });

                Assert.Equal(new[] { folder.File("down/a/first.bin"), folder.File("down/second.bin") }, paths);
                Assert.Equal(first, File.ReadAllBytes(paths[0]));
                Assert.Equal(second, File.ReadAllBytes(paths[1]));
                Assert.Equal(100, percents.Last());
                // Each percent is compared with the next, so progress never goes down.
                Assert.True(percents.Zip(percents.Skip(1), (a, b) => a <= b).All(rising => rising));

                // The destination already holds matching content, and the server still counts one
                // GET, so the file is not fetched again.
                updater.Download(new[] { Queued(server, "/second.bin", second, folder.File("down/second.bin")) });
                Assert.Equal(1, server.Gets["/second.bin"]);

                // CRC 12345 does not match the served bytes. After six requests to the server, the
                // exception reports the file's URL.
                FailedToDownloadException e = Assert.Throws<FailedToDownloadException>(() => updater.Download(new[] { Queued(server, "/bad.bin", second, folder.File("down/bad.bin"), crc: 12345) }));
                Assert.Equal(server.Address + "bad.bin", e.Url);
                Assert.Equal(6, server.Gets["/bad.bin"]);
            }
        }

        [Fact]
        public void DownloadedFilesGoToTheRepositoryAndCleanUpDeletesTheTempFolder()
        {
            using (TempFolder folder = new TempFolder())
            {
                // These are only paths; nothing is created until files are copied.
                string downloads = folder.File("temp/updates");
                string repository = folder.File("repository");
                string[] files = { folder.File("temp/updates/a.lzma", new byte[] { 1 }), folder.File("temp/updates/sub/b.lzma", new byte[] { 2 }) };
                TestUpdater updater = new TestUpdater();

                // A copy keeps the subfolder layout under the repository. A later copy without
                // force leaves an existing a.lzma unchanged, while force overwrites it with the
                // new byte 3.
                updater.Copy(files, downloads, repository, false);
                Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(folder.File("repository/sub/b.lzma")));
                File.WriteAllBytes(files[0], new byte[] { 3 });
                updater.Copy(files, downloads, repository, false);
                Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(folder.File("repository/a.lzma")));
                updater.Copy(files, downloads, repository, true);
                Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(folder.File("repository/a.lzma")));

                File.WriteAllBytes(files[1], new byte[] { 4 });
                // A move replaces the repository copy of b.lzma and removes the downloaded file.
                updater.Move(files, downloads, repository);
                Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(folder.File("repository/sub/b.lzma")));
                Assert.False(File.Exists(files[1]));

                // CleanUp deletes the folder set as the updates temp folder, including anything
                // still in it.
                updater.UpdatesTempFolder = downloads;
                updater.CleanUp(new UpdaterResourceBase());
                Assert.False(Directory.Exists(downloads));
            }
        }

        [Fact]
        public void HttpProviderReadsRangesAndSizes()
        {
            using (FileServer server = new FileServer())
            {
                server.Files["/file.bin"] = System.Text.Encoding.UTF8.GetBytes("0123456789");
                HttpDownloaderProvider provider = new HttpDownloaderProvider();
                S3DownloadResource resource = new S3DownloadResource { RemoteUrl = new Uri(server.Address + "file.bin") };

                // The range from 2 to 5 yields "2345", so both ends are inclusive.
                using (StreamReader reader = new StreamReader(provider.CreateStream(resource, 2, 5)))
                {
                    Assert.Equal("2345", reader.ReadToEnd());
                }
                Assert.Equal(10, provider.GetFileInfo(resource).Length);
                // A missing file surfaces as a WebException whose response carries a 404 status.
                WebException e = Assert.Throws<WebException>(() => provider.CreateStream(new S3DownloadResource { RemoteUrl = new Uri(server.Address + "missing.bin") }));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
            }
        }
    }
}
