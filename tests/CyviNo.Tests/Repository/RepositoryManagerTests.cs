/*
 * Drives RepositoryManager end to end against blob containers in the shared Azurite fixture and a
 * package folder built by TestUdb. Each test gets fresh containers whose URIs go into
 * CALVENIXBlobManager's static fields, and uploads blobs with metadata. It then connects a manager
 * through Connected and calls UDBs_Analyze before the integrity checks, downloads, cleanup or
 * WinPE extraction, all of which read the analyzed UDBs. Results are judged by the files on disk
 * and by lines in the manager's log buffer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyviNo.Azure;
using CyviNo.Dat;
using CyviNo.Enumerations;
using CyviNo.Repository;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace CyviNo.Tests.Repository
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time and hands each test the same
    /// AzuriteServer fixture.
    /// </summary>
    [Collection("Azurite")]
    public class RepositoryManagerTests
    {
        private readonly AzuriteServer server;

        public RepositoryManagerTests(AzuriteServer server)
        {
            this.server = server;
            // An eight-hex-digit random suffix gives each test its own containers, so blobs
            // uploaded by one test don't show up in another test's listings.
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            CALVENIXBlobManager.URI_CALVENIXPREP = server.CreateContainer("calvenixprep" + suffix).Uri.ToString();
            CALVENIXBlobManager.URI_UDB = server.CreateContainer("udb" + suffix).Uri.ToString();
            CALVENIXBlobManager.URI_DRIVERFILES = server.CreateContainer("drivers" + suffix).Uri.ToString();
        }

        private void Upload(string containerUri, string name, byte[] content, params string[] metadata)
        {
            // The container name is the last segment of the container URI: ".../udb1a2b3c4d" gives
            // "udb1a2b3c4d".
            CloudBlockBlob blob = server.Client.GetContainerReference(new Uri(containerUri).Segments.Last()).GetBlockBlobReference(name);
            for (int i = 0; i < metadata.Length; i += 2)
            {
                blob.Metadata[metadata[i]] = metadata[i + 1];
            }
            blob.UploadFromByteArray(content, 0, content.Length);
        }

        /// <summary>
        /// A connected manager on a package folder whose repository folder holds new.udb (5.1:
        /// NET driver 1 with two files, USB driver 2, HDC driver 4), old.udb (4.0), exe.udb and a
        /// .udb that is not a UDB. The driver files are uploaded to the drivers container too.
        /// </summary>
        private RepositoryManager Connected(TempFolder folder)
        {
            string repository = folder.File("repository");
            Directory.CreateDirectory(repository);
            string udb = TestUdb.Create(folder.File("repository/new.udb"), 5, 1, "DB-26-01-15");
            TestUdb.AddDriver(udb, repository, 1, "NET", UDB_OS_Platforms.WIN81_AMD64,
                (10, "Drivers/net/net.inf.lzma", "net.inf", "[Version] net"),
                (11, "Drivers/net/net.sys.lzma", "amd64/net.sys", new string('n', 3000)));
            TestUdb.AddDriver(udb, repository, 2, "USB", UDB_OS_Platforms.WIN7_X86, (20, "Drivers/usb/usb.inf.lzma", "usb.inf", "[Version] usb"));
            TestUdb.AddDriver(udb, repository, 4, "HDC", UDB_OS_Platforms.WIN81_AMD64, (40, "Drivers/hdc/hdc.inf.lzma", "hdc.inf", "[Version] hdc"));
            TestUdb.Create(folder.File("repository/old.udb"), 4, 0, "DB-25-01-01");
            folder.File("repository/exe.udb", Encoding.UTF8.GetBytes("exe"));
            folder.File("repository/bad.udb", Encoding.UTF8.GetBytes("not a database"));
            // Each compressed driver file is also uploaded to the drivers container under the same
            // relative path, which is where downloads restore missing or damaged files from.
            foreach (string path in new[] { "Drivers/net/net.inf.lzma", "Drivers/net/net.sys.lzma", "Drivers/usb/usb.inf.lzma", "Drivers/hdc/hdc.inf.lzma" })
            {
                Upload(CALVENIXBlobManager.URI_DRIVERFILES, path, File.ReadAllBytes(Path.Combine(repository, path)));
            }
            RepositoryManager manager = new RepositoryManager { ReleaseChannel = ReleaseChannels.Stable };
            // The package folder is passed, and the UDBs are found in its repository subfolder.
            manager.Connect(folder.Path, null, null);
            return manager;
        }

        private static string Log(RepositoryManager manager)
        {
            return string.Join("\n", manager.Log.LogBuffer);
        }

        [Fact]
        public void ConnectChecksThePathAndSizesThePackage()
        {
            using (TempFolder folder = new TempFolder())
            {
                RepositoryManager manager = new RepositoryManager();
                // Both path checks throw a plain Exception with a fixed message and leave
                // Connected false.
                Assert.Equal("The provided Repository path is NULL or empty.", Assert.Throws<Exception>(() => manager.Connect("", null, null)).Message);
                Assert.Equal("The provided Package Path does not exist.", Assert.Throws<Exception>(() => manager.Connect(folder.File("missing"), null, null)).Message);
                Assert.False(manager.Connected);

                folder.File("x86/a.bin", new byte[1000]);
                // Package_Size counts subfolders too: 1000 bytes in x86/a.bin plus 536 in b.bin
                // make 1536 bytes, and 1536 / 1024 shows as "1.5 KB".
                folder.File("b.bin", new byte[536]);
                manager.Connect(folder.Path, "CORP\\admin", "secret");

                Assert.True(manager.Connected);
                // The six-character password appears in the log only as eight asterisks.
                Assert.Contains("Password:\t********", Log(manager));
                Assert.DoesNotContain("secret", Log(manager));
                Assert.Equal("1.5 KB", manager.Package_Size());
            }
        }

        [Fact]
        public async Task UdbsAreAnalyzedVerifiedAndMissingFilesDownloaded()
        {
            using (TempFolder folder = new TempFolder())
            {
                RepositoryManager manager = Connected(folder);

                // exe.udb and the unreadable bad.udb are left out of UDBs; bad.udb only raises a
                // warning, so the analysis still succeeds.
                Assert.True(manager.UDBs_Analyze());
                Assert.Equal(new[] { "new.udb", "old.udb" }, manager.UDBs.Select(u => Path.GetFileName(u.Filepath)));
                Assert.Equal(new Version(5, 1), manager.UDBs_GetNewest.Version);
                Assert.Contains("WARNING: BAD.UDB: This database is not valid.", Log(manager));
                Assert.Empty(manager.Repository_VerifyIntegrity(true));

                // Three kinds of damage: net.inf.lzma is deleted, net.sys.lzma is made longer, and
                // usb.inf.lzma has its last byte changed while its length stays the same.
                File.Delete(folder.File("repository/Drivers/net/net.inf.lzma"));
                File.AppendAllText(folder.File("repository/Drivers/net/net.sys.lzma"), "longer");
                byte[] usb = File.ReadAllBytes(folder.File("repository/Drivers/usb/usb.inf.lzma"));
                usb[usb.Length - 1] ^= 0xFF;
                File.WriteAllBytes(folder.File("repository/Drivers/usb/usb.inf.lzma"), usb);

                // Without CRC checking only the missing and wrong-length files are found; the
                // same-length usb change needs the CRC pass to show up.
                Assert.Equal(new[] { "Drivers/net/net.inf.lzma", "Drivers/net/net.sys.lzma" }, manager.Repository_VerifyIntegrity(false).Select(r => r.PathFromRepositoryRoot).OrderBy(p => p));
                ConcurrentBag<UdbRow> rows = manager.Repository_VerifyIntegrity(true);
                Assert.Equal(new[] { "Drivers/net/net.inf.lzma", "Drivers/net/net.sys.lzma", "Drivers/usb/usb.inf.lzma" }, rows.Select(r => r.PathFromRepositoryRoot).OrderBy(p => p));

                // The rows found by the CRC pass feed the download, after which a full check finds
                // nothing and the log counts 3 files.
                Assert.True(await manager.Repository_DownloadDriverFiles(rows));
                Assert.Empty(manager.Repository_VerifyIntegrity(true));
                Assert.Contains("Files downloaded:\t\t3", Log(manager));
            }
        }

        [Fact]
        public void ACancelledAnalysisOrCheckEndsCleanly()
        {
            using (TempFolder folder = new TempFolder())
            {
                RepositoryManager manager = Connected(folder);
                Assert.True(manager.UDBs_Analyze());
                // A token that is cancelled from the start makes the next check and analysis stop
                // at once.
                manager.CancellationToken = new CancellationToken(true);

                // The cancelled check returns null rather than an empty bag, and a later Log.Write
                // still lands as the last buffered line.
                Assert.Null(manager.Repository_VerifyIntegrity(true));
                manager.Log.Write("after the check");
                Assert.Equal("after the check", manager.Log.LogBuffer.Last());
                // A cancelled analysis reports false, clears IsBusy and leaves UDBs empty,
                // although the earlier analysis had filled it.
                Assert.False(manager.UDBs_Analyze());
                Assert.False(manager.IsBusy);
                Assert.Empty(manager.UDBs);
                manager.Log.Write("after the analysis");
                Assert.Equal("after the analysis", manager.Log.LogBuffer.Last());
            }
        }

        [Fact]
        public void CleanupDeletesWhatNoUdbNames()
        {
            using (TempFolder folder = new TempFolder())
            {
                RepositoryManager manager = Connected(folder);
                // The cleanup setup: an orphan file that no UDB lists, a listed hdc.inf.lzma
                // emptied to zero bytes, and ARCHIVE.UDB with an upper-case extension.
                folder.File("repository/Drivers/old/gone.lzma", new byte[] { 1 });
                File.WriteAllBytes(folder.File("repository/Drivers/hdc/hdc.inf.lzma"), new byte[0]);
                TestUdb.Create(folder.File("repository/ARCHIVE.UDB"), 3, 0, "DB-24-01-01");
                manager.UDBs_Analyze();

                manager.Repository_Cleanup();

                // The orphan and its now-empty folder go, and so does Drivers/hdc, even though
                // new.udb lists its emptied file. Intact listed files stay, as do the .udb files
                // checked here, including the invalid bad.udb and ARCHIVE.UDB.
                Assert.False(File.Exists(folder.File("repository/Drivers/old/gone.lzma")));
                Assert.False(Directory.Exists(folder.File("repository/Drivers/old")));
                Assert.False(Directory.Exists(folder.File("repository/Drivers/hdc")));
                Assert.True(File.Exists(folder.File("repository/Drivers/net/net.sys.lzma")));
                Assert.True(File.Exists(folder.File("repository/new.udb")));
                Assert.True(File.Exists(folder.File("repository/bad.udb")));
                Assert.True(File.Exists(folder.File("repository/ARCHIVE.UDB")));
            }
        }

        [Fact]
        public void WinPEDriversAreExtractedOneFolderEach()
        {
            using (TempFolder folder = new TempFolder())
            {
                RepositoryManager manager = Connected(folder);
                manager.UDBs_Analyze();
                // Only drivers 1 (NET) and 4 (HDC) are on WIN81_AMD64, which WIN810_AMD64 covers;
                // USB driver 2 on WIN7_X86 is left out.
                List<OperatingSystemGroup> groups = new List<OperatingSystemGroup> { OperatingSystemGroup.WIN810_AMD64 };

                Assert.True(manager.GetWinPECriticalDeviceDrivers(manager.UDBs_GetNewest, groups, folder.File("winpe")));
                // Each driver gets a folder named by its ID, with its files decompressed to their
                // install paths, for example winpe/1/amd64/net.sys.
                Assert.Equal(new[] { "1", "4" }, Directory.GetDirectories(folder.File("winpe")).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Equal(new string('n', 3000), File.ReadAllText(folder.File("winpe/1/amd64/net.sys")));
                Assert.Equal("[Version] hdc", File.ReadAllText(folder.File("winpe/4/hdc.inf")));

                File.Delete(folder.File("repository/Drivers/hdc/hdc.inf.lzma"));
                // A missing source file makes the extraction report false and log a warning naming
                // the path, the support file ID and the driver ID.
                Assert.False(manager.GetWinPECriticalDeviceDrivers(manager.UDBs_GetNewest, groups, folder.File("winpe2")));
                Assert.Contains("WARNING: The source file \"Drivers/hdc/hdc.inf.lzma\" (Support File ID: 40) for Driver ID: 4 does not exist.", Log(manager));
            }
        }

        [Fact]
        public async Task CALVENIXPrepIsDownloadedWhenMissingAndKeptWhenCurrent()
        {
            // The test assembly's bytes are the executable content. uiuprep-old.exe and the
            // higher-versioned Beta blob must both be ignored by the Stable manager, as the x86
            // file equal to exe afterwards shows.
            byte[] exe = File.ReadAllBytes(typeof(RepositoryManagerTests).Assembly.Location);
            Upload(CALVENIXBlobManager.URI_CALVENIXPREP, "Stable/x86/uiuprep-old.exe", new byte[] { 1 }, "Version", "0.9.0.0");
            Upload(CALVENIXBlobManager.URI_CALVENIXPREP, "Stable/x86/uiuprep.exe", exe, "Version", "1.0.0.0");
            Upload(CALVENIXBlobManager.URI_CALVENIXPREP, "Stable/amd64/uiuprep.exe", exe, "Version", "1.0.0.0");
            Upload(CALVENIXBlobManager.URI_CALVENIXPREP, "Beta/x86/uiuprep.exe", new byte[] { 2 }, "Version", "9.0.0.0");
            using (TempFolder folder = new TempFolder())
            {
                RepositoryManager manager = Connected(folder);

                Assert.True(await manager.CALVENIXPrep_CheckForUpdates());
                Assert.Equal(exe, File.ReadAllBytes(folder.File("x86/uiuprep.exe")));
                Assert.Equal(exe, File.ReadAllBytes(folder.File("amd64/uiuprep.exe")));
                Assert.Contains("CALVENIXPrep (x86) is not present.", Log(manager));

                Assert.True(await manager.CALVENIXPrep_CheckForUpdates());
                Assert.Contains("CALVENIXPrep (x86) is up-to-date. (1.0.0.0)", Log(manager));
                Assert.Contains("No CALVENIXPrep update(s) are available.", Log(manager));
                // By the end of the second check, copies also sit under components/x86 and
                // components/amd64.
                Assert.Equal(exe, File.ReadAllBytes(folder.File("components/x86/uiuprep.exe")));
                Assert.Equal(exe, File.ReadAllBytes(folder.File("components/amd64/uiuprep.exe")));
            }
        }

        [Fact]
        public async Task ANewerUdbIsDownloadedUnderItsLabel()
        {
            using (TempFolder folder = new TempFolder())
            {
                RepositoryManager manager = Connected(folder);
                byte[] newer = File.ReadAllBytes(TestUdb.Create(folder.File("cloud.udb"), 5, 2, "DB-26-03-01"));
                // The 5.2 blob carries Version and Label metadata; the 5.1 blob holds one junk
                // byte and only matches the local newest version.
                Upload(CALVENIXBlobManager.URI_UDB, "Stable/DB-26-03-01.udb", newer, "Version", "5.2", "Label", "DB-26-03-01");
                Upload(CALVENIXBlobManager.URI_UDB, "Stable/DB-26-02-01.udb", new byte[] { 1 }, "Version", "5.1", "Label", "DB-26-02-01");
                manager.UDBs_Analyze();

                Assert.True(await manager.UDBs_CheckForUpdates());
                // The download is named from the Label metadata plus .udb and lands in the
                // repository folder.
                Assert.Equal(newer, File.ReadAllBytes(folder.File("repository/DB-26-03-01.udb")));

                // After re-analysis the downloaded 5.2 UDB is the newest, so the next check
                // returns false.
                manager.UDBs_Analyze();
                Assert.False(await manager.UDBs_CheckForUpdates());
                Assert.Contains("are up-to-date.", Log(manager));
            }
        }
    }
}
