/*
 * Tests SysprepXML with xUnit. Each test builds a fresh object, sets or loads values, and checks
 * them both through its properties and in the XML that Save writes. Saved and Text form the read
 * path: Saved writes to a new file in the test's own temp folder and parses it back, and Text runs
 * a namespace-aware XPath over the result. The folder is made in the constructor and deleted with
 * its contents in Dispose, which xUnit calls after each test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using CALVENIX.Sysprep;
using CyviNo.Enumerations;
using Xunit;

namespace CALVENIXSysprep.Tests
{
    public sealed class SysprepXMLTests : IDisposable
    {
        private const string UNATTEND = "urn:schemas-microsoft-com:unattend";
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own GUID-named folder
        /// and saved files never collide across tests.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sysprep-" + Guid.NewGuid().ToString("N"));

        public SysprepXMLTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Fails the test at once if Save reports false. Each call writes a new GUID-named file, so
        /// several saves in one test never overwrite one another.
        /// </summary>
        private XmlDocument Saved(SysprepXML sysprep)
        {
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".xml");
            Assert.True(sysprep.Save(path));
            XmlDocument xml = new XmlDocument();
            xml.Load(path);
            return xml;
        }

        private static string Text(XmlDocument xml, string xpath)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("u", UNATTEND);
            return xml.SelectSingleNode(xpath, ns)?.InnerText;
        }

        [Fact]
        public void NewDocumentHoldsTheDefaults()
        {
            SysprepXML sysprep = new SysprepXML();
            XmlDocument xml = Saved(sysprep);
            string oobe = "/u:unattend/u:settings[@pass='oobeSystem']/u:component[@name='Microsoft-Windows-Shell-Setup']/u:OOBE/";
            string locale = "/u:unattend/u:settings[@pass='oobeSystem']/u:component[@name='Microsoft-Windows-International-Core']/u:";

            Assert.Equal("unattend", xml.DocumentElement.LocalName);
            Assert.Equal(UNATTEND, xml.DocumentElement.NamespaceURI);
            Assert.Equal(SysprepBase.ProtectYourPCTypes.INSTALL_ALL, sysprep.ProtectYourPC);
            Assert.Equal("1", Text(xml, oobe + "u:ProtectYourPC"));
            Assert.Equal("true", Text(xml, oobe + "u:HideEULAPage"));
            Assert.Equal("true", Text(xml, oobe + "u:SkipUserOOBE"));
            foreach (string name in new[] { "InputLocale", "SystemLocale", "UILanguage", "UserLocale" })
            {
                // The expected value is the installed UI culture's name, such as en-US, so this
                // depends on the machine that runs the tests.
                Assert.Equal(CultureInfo.InstalledUICulture.Name, Text(xml, locale + name));
            }
            Assert.Equal(Architectures.AMD64, sysprep.Architecture);
        }

        [Fact]
        public void PropertiesAreWrittenAndReadBack()
        {
            SysprepXML sysprep = new SysprepXML();
            int changes = 0;
            sysprep.PropertyChanged += (sender, e) => changes++;

            sysprep.ComputerName = "PC-01";
            sysprep.RegisteredOwner = "Owner";
            sysprep.RegisteredOrganization = "Organization";
            sysprep.NetworkLocation = SysprepBase.NetworkLocations.Home;
            sysprep.ProtectYourPC = SysprepBase.ProtectYourPCTypes.ASK_LATER;
            sysprep.CopyDefaultAdministratorProfile = true;
            sysprep.SkipMachineOOBE = true;
            sysprep.AdministratorPassword = "Secret1";
            Assert.Equal("Secret1", sysprep.AdministratorPassword);
            Assert.Equal("PC-01", sysprep.ComputerName);
            Assert.Equal("Owner", sysprep.RegisteredOwner);
            Assert.Equal("Organization", sysprep.RegisteredOrganization);
            Assert.Equal(SysprepBase.NetworkLocations.Home, sysprep.NetworkLocation);
            Assert.Equal(SysprepBase.ProtectYourPCTypes.ASK_LATER, sysprep.ProtectYourPC);
            Assert.True(sysprep.CopyDefaultAdministratorProfile);
            Assert.True(sysprep.SkipMachineOOBE);
            // Eight setters ran above; >= still passes if a setter raises the event more than
            // once.
            Assert.True(changes >= 8);

            // A password of only whitespace reads back empty, and the saved XML then holds no
            // UserAccounts element.
            sysprep.AdministratorPassword = " ";
            Assert.Equal(string.Empty, sysprep.AdministratorPassword);
            Assert.Null(Text(Saved(sysprep), "//u:UserAccounts"));

            // A user name set while AutoLogon is off is dropped, and turning AutoLogon off again
            // clears the name that was kept.
            sysprep.AutoLogonUserName = "dropped";
            Assert.Equal(string.Empty, sysprep.AutoLogonUserName);
            sysprep.AutoLogon = true;
            sysprep.AutoLogonUserName = "admin";
            sysprep.AutoLogonUserPassword = "pw";
            Assert.Equal("admin", sysprep.AutoLogonUserName);
            Assert.Equal("pw", sysprep.AutoLogonUserPassword);
            sysprep.AutoLogon = false;
            Assert.Equal(string.Empty, sysprep.AutoLogonUserName);

            sysprep.JoinDomain = true;
            sysprep.DomainName = "corp";
            sysprep.DomainUserName = "joiner";
            sysprep.DomainUserPassword = "joinpw";
            Assert.True(sysprep.JoinDomain);
            Assert.Equal("corp", sysprep.DomainName);
            Assert.Equal("joiner", sysprep.DomainUserName);
            Assert.Equal("joinpw", sysprep.DomainUserPassword);
            // Joining a workgroup turns JoinDomain off and clears the domain user; leaving the
            // workgroup then clears its name.
            sysprep.JoinWorkgroup = true;
            sysprep.WorkgroupName = "WORKGROUP";
            Assert.False(sysprep.JoinDomain);
            Assert.Equal(string.Empty, sysprep.DomainUserName);
            Assert.Equal("WORKGROUP", sysprep.WorkgroupName);
            sysprep.JoinWorkgroup = false;
            Assert.False(sysprep.JoinWorkgroup);
            Assert.Equal(string.Empty, sysprep.WorkgroupName);

            string display = SysprepBase.XMLTimeZones.First(zone => zone.Std == "W. Europe Standard Time").Display;
            sysprep.TimeZone = display;
            Assert.Equal(display, sysprep.TimeZone);
            // A display name missing from XMLTimeZones is ignored and the previous zone stays. The
            // XML stores the zone's Std name, not the display text.
            sysprep.TimeZone = "(UTC+99:00) Nowhere";
            Assert.Equal(display, sysprep.TimeZone);
            Assert.Equal("W. Europe Standard Time", Text(Saved(sysprep), "//u:TimeZone"));

            sysprep.Architecture = Architectures.X86;
            Assert.Equal(Architectures.X86, sysprep.Architecture);
            XmlDocument xml = Saved(sysprep);
            Assert.All(xml.SelectNodes("//*[@processorArchitecture]").Cast<XmlNode>(), node => Assert.Equal("x86", node.Attributes["processorArchitecture"].Value));
        }

        [Fact]
        public void SaveThenLoadGivesTheSameValues()
        {
            SysprepXML sysprep = new SysprepXML();
            sysprep.Architecture = Architectures.X86;
            sysprep.ComputerName = "PC-02";
            sysprep.AutoLogon = true;
            sysprep.AutoLogonUserName = "admin";
            sysprep.JoinWorkgroup = true;
            sysprep.WorkgroupName = "LAB";
            sysprep.TimeZone = SysprepBase.XMLTimeZones.First(zone => zone.Std == "Tokyo Standard Time").Display;
            string path = Path.Combine(folder, "unattend.xml");
            Assert.True(sysprep.Save(path));

            SysprepXML loaded = new SysprepXML();
            Assert.True(loaded.Load(path));
            Assert.Equal(Architectures.X86, loaded.Architecture);
            Assert.Equal("PC-02", loaded.ComputerName);
            Assert.True(loaded.AutoLogon);
            Assert.Equal("admin", loaded.AutoLogonUserName);
            Assert.Equal("LAB", loaded.WorkgroupName);
            // The zone survives the round trip only through its Std name in the file, so the
            // display strings must match again after Load.
            Assert.Equal(sysprep.TimeZone, loaded.TimeZone);
        }

        [Fact]
        public void LoadOfAnotherRootAnEmptyPathOrABrokenFileFails()
        {
            string path = Path.Combine(folder, "other.xml");
            File.WriteAllText(path, "<configuration><ComputerName>X</ComputerName></configuration>");
            SysprepXML sysprep = new SysprepXML();
            sysprep.ComputerName = "PC-03";

            // A file whose root is not unattend makes Load return false and resets the object:
            // ComputerName empties and a later Save again writes an unattend root.
            Assert.False(sysprep.Load(path));
            Assert.Equal(string.Empty, sysprep.ComputerName);
            Assert.Equal(UNATTEND, Saved(sysprep).DocumentElement.NamespaceURI);
            // An empty path for Load and a null path for Save give false instead of throwing.
            Assert.False(sysprep.Load(string.Empty));
            Assert.False(sysprep.Save(null));

            File.WriteAllText(path, "<unattend xmlns=\"" + UNATTEND + "\"><settings>");
            sysprep.ComputerName = "PC-04";
            // Truncated XML throws XmlException rather than returning false, and the values set
            // before it remain.
            Assert.Throws<XmlException>(() => sysprep.Load(path));
            Assert.Equal("PC-04", sysprep.ComputerName);
        }

        [Fact]
        public void SetCurrentTimeZonePicksTheMachineZone()
        {
            SysprepXML sysprep = new SysprepXML();
            // Finds the machine's zone by its standard name, ignoring case; when no entry matches,
            // SetCurrentTimeZone is expected to leave TimeZone empty.
            SysprepBase.TimeZoneInfo machine = SysprepBase.XMLTimeZones.FirstOrDefault(zone => zone.Std.Equals(TimeZoneInfo.Local.StandardName, StringComparison.OrdinalIgnoreCase));

            sysprep.SetCurrentTimeZone();

            Assert.Equal(machine == null ? string.Empty : machine.Display, sysprep.TimeZone);
        }
    }
}
