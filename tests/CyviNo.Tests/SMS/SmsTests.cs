/*
 * Checks that the SMS utilities read site, MDT and ConfigMgr details from HKEY_LOCAL_MACHINE, and
 * that they give false, null or empty when those keys are absent. It also checks that the SCCM
 * class logs those details and creates, lists and deletes packages over WMI. Every test starts
 * with the three keys removed by the constructor. A test that needs a configured site calls
 * InstallSite to write a full set of values. The class joins the Registry collection, so xUnit
 * runs these tests one after another against the shared TestRegistry fixture.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using CyviNo.Log;
using CyviNo.SMS;
using Microsoft.Win32;
using Xunit;

namespace CyviNo.Tests.SMS
{
    /// <summary>
    /// The collection supplies the TestRegistry instance, which redirects HKEY_LOCAL_MACHINE before
    /// any of these tests touch it.
    /// </summary>
    [Collection("Registry")]
    public class SmsTests
    {
        /// <summary>
        /// The constructor deletes these three roots, so each test begins with none of them
        /// present.
        /// </summary>
        private const string SMS_KEY = @"SOFTWARE\Microsoft\SMS";
        /// <summary>
        /// The MDT utilities read Version and ApplicationBase from this snap-in key, as the
        /// assertions on MDT_Version and MDT_InstallationDirectory show.
        /// </summary>
        private const string MDT_KEY = @"SOFTWARE\Microsoft\MMC\SnapIns\FX:{ffb8695a-66b4-4929-abb6-15cb8bd2ae3d}";
        private const string CONFIGMGR_KEY = @"SOFTWARE\Microsoft\ConfigMgr10";

        /// <summary>
        /// xUnit builds a new instance for each test, so these deletions run before every test.
        /// DeleteKey passes false, so deleting a key that is already gone is not an error.
        /// </summary>
        public SmsTests(TestRegistry registry)
        {
            registry.DeleteKey(SMS_KEY);
            registry.DeleteKey(MDT_KEY);
            registry.DeleteKey(CONFIGMGR_KEY);
        }

        /// <summary>
        /// Takes alternating names and values and expects an even count. For example, ("Version",
        /// "6.3.8443.1000", "ApplicationBase", @"C:\MDT") writes two values. CreateSubKey opens the
        /// key or creates it along with any missing parents.
        /// </summary>
        private static void SetValues(string keyPath, params object[] namesAndValues)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    // An int such as Site Number 7 is stored as a number, while the assertions
                    // expect the utilities to return it as the string "7".
                    key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        /// <summary>
        /// An SMS site "ABC" on the server "siteserver", with MDT and the ConfigMgr console.
        /// </summary>
        private static void InstallSite()
        {
            // SmsVersionsHaveLabels maps this full version to "2012 SP1".
            SetValues(SMS_KEY + @"\Setup", "Full Version", "5.0.7804.1000");
            SetValues(SMS_KEY + @"\Identification", "Domain", "CORP", "Installation Directory", @"C:\SMS", "Parent Server", "parent",
                "Parent Site Code", "PAR", "Server", "siteserver", "Site Code", "ABC", "Site ID", "{1}", "Site Name", "siteserver",
                "Site Number", 7, "Site Server", "siteserver.corp", "Site Server Domain", "CORP", "Site Type", 2);
            SetValues(MDT_KEY, "Version", "6.3.8443.1000", "ApplicationBase", @"C:\MDT");
            SetValues(CONFIGMGR_KEY + @"\Setup", "UI Installation Directory", @"C:\Console");
            SetValues(CONFIGMGR_KEY + @"\AdminUI\Connection", "Server", "siteserver");
        }

        [Fact]
        public void UtilitiesReadTheRegistryOrGiveNothing()
        {
            Assert.False(Utilities.SMS_IsInstalled);
            Assert.Null(Utilities.SMS_SiteCode);
            Assert.Null(Utilities.SMS_SiteNumber);
            Assert.False(Utilities.MDT_Installed);
            Assert.Null(Utilities.MDT_Version);
            Assert.False(Utilities.ConfigMgr_IsInstalled);
            // With nothing installed, ConfigMgr_Version is an empty string rather than null,
            // unlike the SMS and MDT values.
            Assert.Equal(string.Empty, Utilities.ConfigMgr_Version);

            InstallSite();
            Assert.True(Utilities.SMS_IsInstalled);
            Assert.Equal("5.0.7804.1000", Utilities.SMS_FullVersion);
            // The expected strings follow the same order as the properties in the second array,
            // and Site Number and Site Type come back as the strings "7" and "2".
            Assert.Equal(new[] { "CORP", @"C:\SMS", "parent", "PAR", "siteserver", "ABC", "{1}", "siteserver", "7", "siteserver.corp", "CORP", "2" },
                new[] { Utilities.SMS_Domain, Utilities.SMS_InstallationDirectory, Utilities.SMS_ParentServer, Utilities.SMS_ParentSiteCode, Utilities.SMS_Server,
                    Utilities.SMS_SiteCode, Utilities.SMS_SiteID, Utilities.SMS_SiteName, Utilities.SMS_SiteNumber, Utilities.SMS_SiteServer,
                    Utilities.SMS_SiteServerDomain, Utilities.SMS_SiteType });
            Assert.True(Utilities.MDT_Installed);
            Assert.Equal("6.3.8443.1000", Utilities.MDT_Version);
            Assert.Equal(@"C:\MDT", Utilities.MDT_InstallationDirectory);
            Assert.True(Utilities.ConfigMgr_IsInstalled);
            Assert.Equal(@"C:\Console", Utilities.ConfigMgr_UIInstallationDirectory);
            Assert.Equal("siteserver", Utilities.ConfigMgr_ConnectionServer);
            // InstallSite writes no version under ConfigMgr10, so the version stays empty even
            // though the console counts as installed.
            Assert.Equal(string.Empty, Utilities.ConfigMgr_Version);
        }

        /// <summary>
        /// Only types 1, 2 and 4 have names; 3 and null both fall back to "Unknown".
        /// </summary>
        [Theory]
        [InlineData("1", "Secondary")]
        [InlineData("2", "Primary")]
        [InlineData("4", "CAS")]
        [InlineData("3", "Unknown")]
        [InlineData(null, "Unknown")]
        public void SiteTypesHaveLabels(string type, string label)
        {
            Assert.Equal(label, Utilities.SMS_GetSiteTypeLabel(type));
        }

        /// <summary>
        /// These cases pin the boundaries. 4.0.5931.0 is unknown while revision 1 is 2007, and
        /// 5.0.7958.999 is still 2012 while 5.0.7958.1000 is 2012 R2.
        /// </summary>
        [Theory]
        [InlineData(null, SCCM_Families.UNKNOWN)]
        [InlineData("4.0.5931.0", SCCM_Families.UNKNOWN)]
        [InlineData("4.0.5931.1", SCCM_Families.v2007)]
        [InlineData("5.0.7711.0", SCCM_Families.v2012)]
        [InlineData("5.0.7958.999", SCCM_Families.v2012)]
        [InlineData("5.0.7958.1000", SCCM_Families.v2012R2)]
        public void VersionsFallIntoFamilies(string version, SCCM_Families family)
        {
            // A null string becomes a null Version instead of being parsed.
            Assert.Equal(family, Utilities.SMS_GetSMSFamily(version == null ? null : new Version(version)));
        }

        /// <summary>
        /// The zero-padded "4.00.5931.0001" still maps to 2007 RTM. A three-part version or text
        /// that is not a version gives "Unknown" without throwing.
        /// </summary>
        [Theory]
        [InlineData("4.00.5931.0001", "2007 RTM")]
        [InlineData("5.0.7804.1000", "2012 SP1")]
        [InlineData("5.0.7804", "Unknown")]
        [InlineData("not a version", "Unknown")]
        public void SmsVersionsHaveLabels(string version, string label)
        {
            Assert.Equal(label, Utilities.SMS_GetVersionLabel(version));
        }

        /// <summary>
        /// A known MDT build can map to a bare build number such as "8443"; unknown builds and an
        /// empty string give "Unknown".
        /// </summary>
        [Theory]
        [InlineData("6.1.2373.7", "2012 Update 1")]
        [InlineData("6.3.8443.1000", "8443")]
        [InlineData("6.3.9999.0", "Unknown")]
        [InlineData("", "Unknown")]
        public void MdtVersionsHaveLabels(string version, string label)
        {
            Assert.Equal(label, Utilities.MDT_GetVersionLabel(version));
        }

        [Fact]
        public void LogSMSPropertiesWritesTheValues()
        {
            InstallSite();
            SCCM sccm = new SCCM { Log = new TextLog2() };

            sccm.LogSMSProperties();

            // The buffer is joined into one string so each Contains can match any line. "Version:"
            // is checked twice because both MDT (6.3…) and SMS (5.0…) log a version line.
            string log = string.Join("\n", sccm.Log.LogBuffer);
            Assert.Contains("Installed:\t\ttrue", log);
            Assert.Contains("Version:\t\t6.3.8443.1000", log);
            Assert.Contains("Site Code:\t\tABC", log);
            Assert.Contains("Site Number:\t\t7", log);
            Assert.Contains("Version:\t\t5.0.7804.1000", log);
        }

        [Fact]
        public void PackagesAreCreatedListedAndDeletedOnTheSite()
        {
            InstallSite();
            SCCM sccm = new SCCM { Log = new TextLog2() };
            Func<string> log = () => string.Join("\n", sccm.Log.LogBuffer);
            using (TempFolder folder = new TempFolder())
            {
                // An empty path and a missing folder are both refused with a logged reason, and
                // Package_Details is false while no package exists.
                Assert.False(sccm.Package_Create(""));
                Assert.Contains("The provided Package Path is NULL or empty.", log());
                Assert.False(sccm.Package_Create(Path.Combine(folder.Path, "missing")));
                Assert.Contains("The provided Package Path does not exist.", log());
                Assert.False(sccm.Package_Details());

                Assert.True(sccm.Package_Create(folder.Path));
                Assert.Contains("Source Path:\t" + folder.Path, log());
                Assert.True(sccm.Package_Exists());
                // A second create for an existing package is refused and logs the reason.
                Assert.False(sccm.Package_Create(folder.Path));
                Assert.Contains("A CALVENIX Package already exists.", log());

                // Counting lines beforehand lets Skip compare only what LogPackages adds: a name
                // line, a source path line and a blank line per package.
                int before = sccm.Log.LogBuffer.Count;
                sccm.LogPackages();
                Assert.Equal(new[] { "Name:\tUniversal Imaging Utility", "PSP:\t" + folder.Path, "" }, sccm.Log.LogBuffer.Skip(before));
                Assert.True(sccm.Package_Details());
                Assert.Contains("Package Details:", log());

                Assert.True(sccm.Package_Delete());
                Assert.Contains("Deleted Package:", log());
                Assert.False(sccm.Package_Exists());
                Assert.False(sccm.Package_Delete());

                // CreatePackage takes no path, and the listing below shows its source path as
                // "C:".
                sccm.CreatePackage();
                Assert.True(sccm.Package_Exists());
                // Adds a second package directly through WMI in the namespace for server
                // siteserver and site ABC written by InstallSite, with a name but no source path,
                // so its PSP line is empty.
                ManagementObject bare = new ManagementClass("SMS_Package") { Scope = new ManagementScope(@"\\siteserver\root\sms\Site_ABC") }.CreateInstance();
                bare["Name"] = "No Source";
                bare.Put();
                before = sccm.Log.LogBuffer.Count;
                sccm.LogPackages();
                Assert.Equal(new[] { "Name:\tUniversal Imaging Utility", "PSP:\tC:", "", "Name:\tNo Source", "PSP:\t", "" }, sccm.Log.LogBuffer.Skip(before));
                sccm.DeletePackage();
                Assert.False(sccm.Package_Exists());
            }
        }

        [Fact]
        public void AnUnconfiguredSiteCannotBeReached()
        {
            // With no registry values, listing packages throws, while Exists and Details return
            // false and log the error.
            SCCM sccm = new SCCM { Log = new TextLog2() };

            Assert.ThrowsAny<Exception>(() => sccm.LogPackages());
            Assert.False(sccm.Package_Exists());
            Assert.False(sccm.Package_Details());
            Assert.Contains(sccm.Log.LogBuffer, line => line.Contains("ERROR: Error reaching the Package"));
        }
    }
}
