/*
 * Exercises DriverDatRepository and DriverUdb against small UDB files that TestUdb builds in
 * temporary folders. Each driver file is stored compressed at its repository path, and its plain
 * content is kept for checking. The repository tests open a UDB and copy either a driver package
 * (decompressed to install paths) or a driver (compressed files as they are). They then alter the
 * target or source to trigger each DatException. The DriverUdb tests read versions, rows,
 * per-driver file info and class/platform queries, and show how non-UDB files fail.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviNo.Dat;
using CyviNo.Repository;
using Xunit;

namespace CyviNo.Tests.Dat
{
    public class DriverDatRepositoryTests
    {
        /// <summary>
        /// A repository folder with drivers.udb: driver 1 (NET, two files) and driver 2 (USB).
        /// </summary>
        private static string MakeRepository(TempFolder folder)
        {
            string udb = TestUdb.Create(folder.File("drivers.udb"), 5, 2, "DB-26-01-15");
            // Each tuple is (support file ID, compressed path under the repository folder, path
            // inside the installed package, plain content), so driver 1's package holds net.inf
            // and amd64/net.sys.
            TestUdb.AddDriver(udb, folder.Path, 1, "NET", UDB_OS_Platforms.WIN81_AMD64,
                (10, "Drivers/net/net.inf.lzma", "net.inf", "[Version] net"),
                (11, "Drivers/net/net.sys.lzma", "amd64/net.sys", new string('n', 5000)));
            TestUdb.AddDriver(udb, folder.Path, 2, "USB", UDB_OS_Platforms.WIN7_X86,
                (20, "Drivers/usb/usb.inf.lzma", "usb.inf", "[Version] usb"));
            return udb;
        }

        [Fact]
        public void RepositoryListsAndOpensItsUdbs()
        {
            Assert.Throws<DirectoryNotFoundException>(() => new DriverDatRepository(Path.Combine(Path.GetTempPath(), "missing-repository")));
            using (TempFolder folder = new TempFolder())
            {
                string udb = MakeRepository(folder);
                // notes.txt and sub/other.udb are decoys: GetDriverUdbFiles is expected to return
                // only .udb files lying directly in the repository folder.
                folder.File("notes.txt", new byte[] { 1 });
                folder.File("sub/other.udb", new byte[] { 1 });
                using (DriverDatRepository repository = new DriverDatRepository(folder.Path))
                {
                    Assert.Equal(new[] { "drivers.udb" }, repository.GetDriverUdbFiles().Select(file => file.Name));
                    Assert.Equal(new System.Version(5, 2), repository.SetUdb(udb, false).Version);
                    // Two reads of Udb return the same instance, so the repository keeps the UDB
                    // it was given instead of reopening it on each access.
                    Assert.Same(repository.Udb, repository.Udb);
                    using (DriverUdb opened = DriverDatRepository.OpenUdb(udb, false))
                    {
                        Assert.Equal("DB-26-01-15", opened.ReleaseName);
                    }
                }
            }
        }

        [Fact]
        public void CopyDriverPackageDecompressesEveryFileAndChecksItsCrc()
        {
            using (TempFolder folder = new TempFolder())
            using (TempFolder target = new TempFolder())
            using (DriverDatRepository repository = new DriverDatRepository(folder.Path))
            {
                Assert.Throws<DatException>(() => repository.CopyDriverPackage(1, target.Path));
                repository.SetUdb(DriverDatRepository.OpenUdb(MakeRepository(folder), false));

                repository.CopyDriverPackage(1, target.Path);
                Assert.Equal("[Version] net", File.ReadAllText(target.File("net.inf")));
                Assert.Equal(new string('n', 5000), File.ReadAllText(target.File("amd64/net.sys")));
                // A second copy over identical files succeeds, so existing files that match are
                // accepted rather than reported.
                repository.CopyDriverPackage(1, target.Path);

                File.WriteAllText(target.File("net.inf"), "changed");
                // Once a target file differs from the package file, the copy throws with an
                // "Unidentical file" message instead of passing silently.
                Assert.Contains("Unidentical file", Assert.Throws<DatException>(() => repository.CopyDriverPackage(1, target.Path)).Message);
                Assert.Contains("not found", Assert.Throws<DatException>(() => repository.CopyDriverPackage(99, target.Path)).Message);

                byte[] corrupt = File.ReadAllBytes(folder.File("Drivers/usb/usb.inf.lzma"));
                // Flipping every bit of the last compressed byte keeps the file length but spoils
                // the data, and the CRC check catches it.
                corrupt[corrupt.Length - 1] ^= 0xFF;
                File.WriteAllBytes(folder.File("Drivers/usb/usb.inf.lzma"), corrupt);
                Assert.Throws<DatException>(() => repository.CopyDriverPackage(2, target.Path));

                // The row is changed in the UDB the repository already holds open, so the next
                // copy must read the new install path. Because usb.inf.lzma is still corrupt,
                // getting this message shows the path is checked before the CRC.
                TestUdb.Execute(repository.Udb.Filepath, "UPDATE DriverSupportFiles SET PkgInstallPath = '../escaped.inf' WHERE SupportFileId = 20");
                Assert.Contains("lies outside of folder", Assert.Throws<DatException>(() => repository.CopyDriverPackage(2, target.Path)).Message);
            }
        }

        [Fact]
        public void CopyDriverCopiesCompressedFilesAndSkipsIdenticalOnes()
        {
            using (TempFolder folder = new TempFolder())
            using (TempFolder target = new TempFolder())
            using (DriverDatRepository repository = new DriverDatRepository(folder.Path))
            {
                Assert.Throws<DatException>(() => repository.CopyDriver(1, target.Path));
                repository.SetUdb(MakeRepository(folder), false);

                // CopyDriver puts the compressed files, unchanged, at the same relative paths
                // under the target; the repeated call shows that identical existing files pass.
                repository.CopyDriver(1, target.Path);
                repository.CopyDriver(1, target.Path);
                Assert.Equal(File.ReadAllBytes(folder.File("Drivers/net/net.sys.lzma")), File.ReadAllBytes(target.File("Drivers/net/net.sys.lzma")));

                File.WriteAllText(target.File("Drivers/net/net.inf.lzma"), "changed");
                Assert.Throws<DatException>(() => repository.CopyDriver(1, target.Path));
                Assert.Throws<DatException>(() => repository.CopyDriver(99, target.Path));
            }
        }
    }

    public class DriverUdbTests
    {
        [Fact]
        public void UdbsGiveTheirPropertiesAndRows()
        {
            using (TempFolder folder = new TempFolder())
            {
                string older = TestUdb.Create(folder.File("older.udb"), 4, 9, "DB-25-06-01");
                string newer = TestUdb.Create(folder.File("newer.udb"), 5, 0, "DB-26-02-01");
                TestUdb.AddDriver(newer, folder.Path, 7, "HDC", UDB_OS_Platforms.WIN7_SP1_AMD64, (70, "Drivers/hdc.sys.lzma", "hdc.sys", "hdc"));
                TestUdb.AddDriver(newer, folder.Path, 8, "NET", UDB_OS_Platforms.WIN81_X86, (80, "Drivers/net.sys.lzma", "net.sys", "net"));
                TestUdb.AddDriver(newer, folder.Path, 9, "Printer", UDB_OS_Platforms.WIN7_SP1_AMD64, (90, "Drivers/prn.sys.lzma", "prn.sys", "prn"));

                using (DriverUdb old = new DriverUdb(older, "x", false))
                {
                    Assert.Equal(new System.Version(4, 9), old.Version);
                    Assert.Equal("DB-25-06-01", old.ReleaseName);
                    Assert.Empty(old.GetFileRows());
                }
                DriverUdb udb = new DriverUdb(newer, "x", false);
                // Version and the later queries are read after Close and Dispose, so the test
                // needs them to work on a closed DriverUdb.
                udb.Close();
                udb.Dispose();

                Assert.Equal(new System.Version(5, 0), udb.Version);
                UdbRow row = udb.GetFileRows().Single(r => r.PathFromRepositoryRoot == "Drivers/hdc.sys.lzma");
                // CompressedFileLength and CompressedCrc describe the .lzma file on disk, while
                // DriverFileInfo.Crc below is the CRC of the plain UTF-8 content "hdc".
                Assert.Equal(new FileInfo(folder.File("Drivers/hdc.sys.lzma")).Length, row.CompressedFileLength);
                Assert.Equal((long)CRC32.GetFileCrc(folder.File("Drivers/hdc.sys.lzma")), row.CompressedCrc);
                DriverUdb.DriverFileInfo file = udb.GetDriverFileInfo(7).Single();
                Assert.Equal((7, 70, "Drivers/hdc.sys.lzma", "hdc.sys"), (file.DriverId, file.SupportFileId, file.RepositoryPath, file.PkgInstallPath));
                Assert.Equal((long)TestUdb.Crc(System.Text.Encoding.UTF8.GetBytes("hdc")), file.Crc);
                Assert.Empty(udb.GetDriverFileInfo(99));

                // The class filter drops Printer driver 9 even though it shares driver 7's
                // platform; USB has no driver here and only widens the filter.
                string[] classes = { "HDC", "NET", "USB" };
                // WIN7_AMD64 matches driver 7 on WIN7_SP1_AMD64, and adding WIN810_X86 also
                // matches driver 8 on WIN81_X86. WIN810_AMD64 matches neither, so the third query
                // is empty. The middle result is sorted because its order isn't asserted.
                Assert.Equal(new[] { 7 }, udb.GetDriversByClass(classes, new List<OperatingSystemGroup> { OperatingSystemGroup.WIN7_AMD64 }).Select(d => d.Id));
                Assert.Equal(new[] { 7, 8 }, udb.GetDriversByClass(classes, new List<OperatingSystemGroup> { OperatingSystemGroup.WIN7_AMD64, OperatingSystemGroup.WIN810_X86 }).Select(d => d.Id).OrderBy(id => id));
                Assert.Empty(udb.GetDriversByClass(classes, new List<OperatingSystemGroup> { OperatingSystemGroup.WIN810_AMD64 }));
            }
        }

        [Fact]
        public void AFileThatIsNotAUdbFailsToOpen()
        {
            using (TempFolder folder = new TempFolder())
            {
                Assert.ThrowsAny<System.Exception>(() => new DriverUdb(folder.File("text.udb", System.Text.Encoding.UTF8.GetBytes("not a database, just text")), "x", false));
                TestUdb.Execute(folder.File("empty.udb"), "CREATE TABLE UdbProperties (Name nvarchar(100), Value nvarchar(100))");
                // A real database with an empty UdbProperties table gets the specific
                // DatException, while for the plain-text file and the missing file any exception
                // passes.
                Assert.Throws<DatException>(() => new DriverUdb(folder.File("empty.udb"), "x", false));
                Assert.ThrowsAny<System.Exception>(() => new DriverUdb(folder.File("missing.udb"), "x", false));
            }
        }
    }
}
