/*
 * Tests Repository, which reads a repository folder into counts, sizes, settings, Discovery Tool
 * analyses and a Database list. The folder holds Settings.ini plus Repository, Custom and
 * Discovery Tool subfolders, and MakeRepository lays one out. Each test runs Analyze first,
 * because that call fills settings, databases and analyses. The tests then check the derived
 * values, the Settings.ini write-back after a property change, deep database analysis, removal and
 * cleanup, and the log text and TypeDescriptor converters used for display.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CyviNo.Enumerations;
using CyviNo.Repository;
using Xunit;

namespace CyviNo.Tests.Repository
{
    [Collection("Registry")]
    public class RepositoryTests
    {
        /// <summary>
        /// LASTEDIT's "user,time" becomes LastEditUser "user @ time", a platform key such as
        /// WIN810AMD64 sets Platforms.WIN810_AMD64, and RELEASECHANNEL=BETA gives
        /// ReleaseChannels.Beta.
        /// </summary>
        private const string SETTINGS_INI = "[Repository Settings]\nLASTEDIT=CORP\\ADMIN,2026-01-02 03:04\n\n[Supported Platforms]\nWIN810AMD64=TRUE\nWIN810X86=FALSE\nWIN7AMD64=TRUE\nWIN7X86=FALSE\n\n[Updating]\nRELEASECHANNEL=BETA\nCOMPONENTS=TRUE\nDATABASE=FALSE\nDISCOVERYTOOL=TRUE\nCRCVALIDATION=TRUE\n";

        /// <summary>
        /// A repository folder: Settings.ini, two UDBs (one with a NET driver), a bad .udb, exe.udb,
        /// a driver file, two Custom files and two Discovery Tool analyses.
        /// </summary>
        private static CyviNo.Repository.Repository MakeRepository(TempFolder folder)
        {
            folder.File("Settings.ini", Encoding.UTF8.GetBytes(SETTINGS_INI));
            Directory.CreateDirectory(folder.File("Repository"));
            string udb = TestUdb.Create(folder.File("Repository/new.udb"), 5, 1, "DB-26-01-15");
            TestUdb.AddDriver(udb, folder.File("Repository"), 3, "NET", UDB_OS_Platforms.WIN81_AMD64, (30, "Drivers/net.sys.lzma", "net.sys", "net"));
            // Hardware and trigger rows are inserted directly into new.udb so the deep analysis
            // finds hardware IDs and triggers for driver 3. The second trigger row uses another OS
            // ID and is expected not to appear under WIN81_AMD64.
            TestUdb.Execute(udb, "INSERT INTO Hardware (ID, HwPnpId) VALUES (1, 'pci\\ven_8086&dev_1234')");
            TestUdb.Execute(udb, "INSERT INTO DriverHardware (DriverId, HardwareId) VALUES (3, 1)");
            TestUdb.Execute(udb, "INSERT INTO DriverOperatingSystemTriggers (DriverId, OsId, TriggerPattern) VALUES (3, 65, 'pci\\ven_8086*'), (3, 58, 'ignored')");
            TestUdb.Create(folder.File("Repository/old.udb"), 4, 0, "Custom");
            folder.File("Repository/bad.udb", Encoding.UTF8.GetBytes("not a database"));
            folder.File("Repository/exe.udb", Encoding.UTF8.GetBytes("exe"));
            // Custom holds two files of 10 + 20 = 30 bytes, one of them in a subfolder.
            folder.File("Custom/one.txt", new byte[10]);
            folder.File("Custom/sub/two.txt", new byte[20]);
            // Analysis file names split on " - " into manufacturer, model and date, and the second
            // name has no date part. Each HardwareIDs element adds one device ID, with &amp;
            // decoded to &.
            folder.File("Discovery Tool/HP - EliteBook 840 - 2021.uiudt", Encoding.UTF8.GetBytes("<Devices>\n\t<HardwareIDs>PCI\\VEN_8086&amp;DEV_1234</HardwareIDs>\n\t<HardwareIDs>USB\\VID_0001</HardwareIDs>\n</Devices>\n"));
            folder.File("Discovery Tool/Dell - Latitude.uiudt", Encoding.UTF8.GetBytes("\t<HardwareIDs>USB\\VID_0001</HardwareIDs>\n"));
            // Analyze is not called here, so a test can change the folder before the first read.
            return new CyviNo.Repository.Repository { Label = "Test", Path = folder.Path };
        }

        private static string Log(CyviNo.Repository.Repository repository)
        {
            return string.Join("\n", repository.Log.LogBuffer);
        }

        [Fact]
        public void AnalyzeReadsTheFolder()
        {
            using (TempFolder folder = new TempFolder())
            {
                CyviNo.Repository.Repository repository = MakeRepository(folder);
                // An empty analysis file with a one-part name still counts as an analysis, with an
                // empty model and no devices.
                folder.File("Discovery Tool/Asus.uiudt", new byte[0]);

                repository.Analyze();

                Assert.Null(repository.AccessError);
                foreach (string name in new[] { "AMD64", "X86", "Components/AMD64", "Components/X86", "Custom", "ADK Basic Captures", "Discovery Tool", "Repository" })
                {
                    Assert.True(Directory.Exists(folder.File(name)), name);
                }
                // Count_RepositoryFiles and Size_Repository cover every file below the top folder
                // but none lying directly in it, so Settings.ini is left out.
                string[] files = Directory.GetFiles(folder.Path, "*", SearchOption.AllDirectories).Where(f => Path.GetDirectoryName(f) != folder.Path).ToArray();
                Assert.Equal(files.Length, repository.Count_RepositoryFiles);
                Assert.Equal(files.Sum(f => new FileInfo(f).Length), repository.Size_Repository);
                Assert.Equal(2, repository.Count_CustomFiles);
                Assert.Equal(30, repository.Size_Custom);

                Assert.Equal("CORP\\ADMIN @ 2026-01-02 03:04", repository.Settings.LastEditUser);
                Assert.True(repository.Settings.Platforms.WIN810_AMD64);
                Assert.False(repository.Settings.Platforms.WIN810_X86);
                Assert.True(repository.Settings.Platforms.WIN7_AMD64);
                Assert.Equal(ReleaseChannels.Beta, repository.Settings.Updates.ReleaseChannel);
                Assert.True(repository.Settings.Updates.Components);
                Assert.False(repository.Settings.Updates.Database);
                Assert.True(repository.Settings.Updates.CRCValidation);

                // The three analyses hold 2 + 1 + 0 = 3 device IDs; USB\VID_0001 appears twice,
                // which leaves 2 unique devices.
                Assert.Equal(3, repository.DiscoveryTool.Count_Analyses);
                Assert.Equal(3, repository.DiscoveryTool.Count_Devices);
                Assert.Equal(2, repository.DiscoveryTool.UniqueDevices.Count);
                DiscoveryToolAnalysis hp = repository.DiscoveryTool.Analyses.Single(a => a.Manufacturer == "HP");
                // Manufacturer and model come back upper-cased, and a two-part name gives an empty
                // date.
                Assert.Equal(("ELITEBOOK 840", "2021"), (hp.Model, hp.Date));
                Assert.Equal(new[] { "PCI\\VEN_8086&DEV_1234", "USB\\VID_0001" }, hp.HardwareIDs);
                DiscoveryToolAnalysis dell = repository.DiscoveryTool.Analyses.Single(a => a.Manufacturer == "DELL");
                Assert.Equal(("LATITUDE", string.Empty), (dell.Model, dell.Date));
                Assert.Single(repository.DiscoveryTool.Analyses, a => a.Manufacturer == "ASUS" && a.Model == string.Empty);

                // bad.udb is listed with version UNKNOWN and a logged warning, while exe.udb is
                // not listed at all.
                Assert.Equal(new[] { "bad.udb", "new.udb", "old.udb" }, repository.Databases.Select(d => d.FileInfo.Name).OrderBy(n => n));
                Database newest = repository.Databases.Single(d => d.FileInfo.Name == "new.udb");
                Assert.Equal(("5.1", "DB-26-01-15", "LIVE", false), (newest.Version, newest.ReleaseLabel, newest.Type, newest.Licensed));
                Assert.Equal("UNKNOWN", repository.Databases.Single(d => d.FileInfo.Name == "bad.udb").Version);
                Assert.Contains("WARNING: BAD.UDB: This database is not valid.", Log(repository));
            }
        }

        [Fact]
        public void AMissingPathOnlySetsAccessError()
        {
            using (TempFolder folder = new TempFolder())
            {
                CyviNo.Repository.Repository repository = new CyviNo.Repository.Repository { Path = folder.File("missing") };

                repository.Analyze();

                // A missing path sets AccessError and logs it, without creating the folder or
                // listing any databases.
                Assert.Equal("The provided path does not exist.", repository.AccessError);
                Assert.False(Directory.Exists(folder.File("missing")));
                Assert.Empty(repository.Databases);
                Assert.Contains("ERROR: The provided path does not exist.", Log(repository));
            }
        }

        [Fact]
        public void AChangedSettingRewritesSettingsIni()
        {
            using (TempFolder folder = new TempFolder())
            {
                CyviNo.Repository.Repository repository = MakeRepository(folder);
                repository.Analyze();
                DateTime before = File.GetLastWriteTimeUtc(folder.File("Settings.ini"));

                // Setting a property saves Settings.ini with no explicit call, and the test allows
                // the write to land later. The loop polls every 50 ms, up to 100 tries (about 5
                // s), until the new channel appears, and skips reads that hit an IOException while
                // the file is being written.
                repository.Settings.Platforms.WIN7_X86 = true;
                repository.Settings.Updates.ReleaseChannel = ReleaseChannels.Stable;

                string ini = null;
                for (int i = 0; i < 100 && (ini == null || !ini.Contains("RELEASECHANNEL=STABLE")); i++)
                {
                    Thread.Sleep(50);
                    try { ini = File.ReadAllText(folder.File("Settings.ini")); } catch (IOException) { }
                }
                // A save stamps LASTEDIT with the current Windows account name in upper case, then
                // a comma and the time.
                Assert.Contains("LASTEDIT=" + System.Security.Principal.WindowsIdentity.GetCurrent().Name.ToUpper() + ",", ini);
                Assert.Contains("WIN7X86=TRUE", ini);

                // A fresh Repository on the same folder reads back what was saved.
                CyviNo.Repository.Repository fresh = new CyviNo.Repository.Repository { Path = folder.Path };
                fresh.Analyze();
                Assert.True(fresh.Settings.Platforms.WIN7_X86);
                Assert.Equal(ReleaseChannels.Stable, fresh.Settings.Updates.ReleaseChannel);
                Assert.StartsWith(System.Security.Principal.WindowsIdentity.GetCurrent().Name.ToUpper() + " @ ", fresh.Settings.LastEditUser);
            }
        }

        [Fact]
        public void ASecondAnalyzeRereadsWithoutRewriting()
        {
            using (TempFolder folder = new TempFolder())
            {
                CyviNo.Repository.Repository repository = MakeRepository(folder);
                repository.Analyze();
                string edited = SETTINGS_INI.Replace("CORP\\ADMIN", "OTHER\\ADMIN").Replace("WIN7X86=FALSE", "WIN7X86=TRUE");
                File.WriteAllText(folder.File("Settings.ini"), edited);
                foreach (string analysis in Directory.GetFiles(folder.File("Discovery Tool")))
                {
                    File.Delete(analysis);
                }

                repository.Analyze();

                Assert.Equal("OTHER\\ADMIN @ 2026-01-02 03:04", repository.Settings.LastEditUser);
                Assert.True(repository.Settings.Platforms.WIN7_X86);
                // The 200 ms wait gives any save triggered by re-reading time to land; the file
                // must still equal the edited text, so loading values doesn't count as a change.
                Thread.Sleep(200);
                Assert.Equal(edited, File.ReadAllText(folder.File("Settings.ini")));
                // PropertyChanged is read by reflection to show there is one subscription after
                // two Analyze calls; a second handler would run the save twice for each change.
                Delegate handlers = (Delegate)typeof(Settings).GetField("PropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(repository.Settings);
                Assert.Single(handlers.GetInvocationList());
                // The analysis counts and the list are reset, not added to, when the folder holds
                // no analyses.
                Assert.Equal((0, 0, 0), (repository.DiscoveryTool.Count_Analyses, repository.DiscoveryTool.Analyses.Count, repository.DiscoveryTool.Count_Devices));
            }
        }

        [Fact]
        public void DeepAnalysisFillsTheDriversAndCleanupDeletesDatabases()
        {
            using (TempFolder folder = new TempFolder())
            {
                CyviNo.Repository.Repository repository = MakeRepository(folder);
                repository.Analyze();

                // A deep analysis (true) fills each database's Drivers, keyed by the driver ID as
                // a string.
                repository.Databases_Analyze(true, CancellationToken.None);

                Driver driver = repository.Databases.Single(d => d.FileInfo.Name == "new.udb").Drivers["3"];
                Assert.Equal("NET", driver.Class);
                // Hardware IDs and trigger patterns come back upper-cased: 'pci\ven_8086&dev_1234'
                // becomes PCI\VEN_8086&DEV_1234.
                Assert.Equal(new[] { "PCI\\VEN_8086&DEV_1234" }, driver.HardwareIDs);
                // SupportFiles maps each repository path to the CRC of the compressed file on
                // disk.
                Assert.Equal((long)CRC32.GetFileCrc(folder.File("Repository/Drivers/net.sys.lzma")), driver.SupportFiles["Drivers/net.sys.lzma"]);
                Assert.True(driver.Platforms[UDB_OS_Platforms.WIN81_AMD64].Signed);
                Assert.Equal(new[] { "PCI\\VEN_8086*" }, driver.Platforms[UDB_OS_Platforms.WIN81_AMD64].Triggers);

                Database old = repository.Databases.Single(d => d.FileInfo.Name == "old.udb");
                // Removing a database deletes both its file and its list entry, so 3 entries
                // become 2.
                repository.Databases_Remove(old);
                Assert.False(File.Exists(folder.File("Repository/old.udb")));
                Assert.Equal(2, repository.Databases.Count);

                TestUdb.Create(folder.File("Repository/c.udb"), 1, 0, "C");
                TestUdb.Create(folder.File("Repository/d.udb"), 1, 0, "D");
                repository.Databases_Analyze(false, CancellationToken.None);
                // With c.udb and d.udb added, the list holds four databases. Databases_Cleanup
                // keeps the first three in list order and deletes the other one's file, leaving
                // three .udb files besides exe.udb, which is never listed.
                Database[] kept = repository.Databases.Take(3).ToArray();
                repository.Databases_Cleanup();
                Assert.Equal(kept, repository.Databases);
                Assert.Equal(3, Directory.GetFiles(folder.File("Repository"), "*.udb").Count(f => !f.EndsWith("exe.udb")));
            }
        }

        [Fact]
        public void LogAndConvertersShowTheDetails()
        {
            using (TempFolder folder = new TempFolder())
            {
                CyviNo.Repository.Repository repository = MakeRepository(folder);
                repository.DomainUser = "CORP\\admin";
                repository.Password = "secret";
                repository.Analyze();

                repository.LogRepositoryDetails();

                string log = Log(repository);
                Assert.Contains("Accessible:\t\tYes", log);
                // The log masks the six-character password as six bullets and shows Custom's 30
                // bytes as "30 B".
                Assert.Contains("Password:\t\t••••••", log);
                Assert.Contains("Size (Custom):\t\t30 B", log);
                Assert.Contains("Release Channel:\t\tBeta", log);
                Assert.DoesNotContain("secret", log);

                // The display converters come from each property's TypeDescriptor entry and are
                // fed sample values directly.
                PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(repository);
                Func<string, object, string> show = (name, value) => properties[name].Converter.ConvertToString(value);
                // A null AccessError reads "Yes" and a message reads "No (message)"; an empty or
                // null user or password reads "None".
                Assert.Equal("Yes", show("AccessError", null));
                Assert.Equal("No (denied)", show("AccessError", "denied"));
                Assert.Equal("CORP\\admin", show("DomainUser", repository.DomainUser));
                Assert.Equal("None", show("DomainUser", ""));
                Assert.Equal("••••••", show("Password", repository.Password));
                Assert.Equal("None", show("Password", null));
                // Counts use the current culture's N0 grouping, and sizes scale to units: 1536.0
                // bytes gives 1536 / 1024 = "1.5 KB".
                Assert.Equal(12345.ToString("N0"), show("Count_RepositoryFiles", 12345));
                Assert.Equal("1.5 KB", show("Size_Repository", 1536.0));
            }
        }
    }
}
