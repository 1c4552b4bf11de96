/*
 * Tests UpdaterSettings, which keeps its values in the registry under HKLM. The constructor
 * deletes the updater key, so every test starts from the defaults. Values are saved through one
 * instance and read back through new ones, and the settings' mirror names are turned into download
 * and info host addresses.
 */
using System;
using CyviNo.Configuration;
using CyviNo.Updater;
using Microsoft.Win32;
using Xunit;

namespace CyviNo.Tests.Configuration
{
    [Collection("Registry")]
    public class UpdaterSettingsTests
    {
        private const string UPDATER_KEY = @"SOFTWARE\CyviNo\CALVENIX\Updater";

        public UpdaterSettingsTests(TestRegistry registry)
        {
            registry.DeleteKey(UPDATER_KEY);
        }

        private class UnregisteredSettings : SettingsCollectionBase<SettingsResource>
        {
        }

        [Fact]
        public void SavedSettingsReadBackFromTheRegistry()
        {
            UpdaterSettings settings = new UpdaterSettings();
            Assert.Equal("usa", settings.Mirror);
            Assert.Equal("usa", settings.InfoMirror);
            Assert.Equal("https://services.updates.example", settings.ServicesHost);
            Assert.Equal(DateTime.MinValue, settings.LastCheckForUpdate);

            settings.Mirror = "nonusa";
            settings.InfoMirror = "testzone";
            settings.ServicesHost = "http://127.0.0.1:8080/services";
            settings.UpdaterPath = @"C:\Updater\updater.exe";
            settings.Save();

            UpdaterSettings loaded = new UpdaterSettings();
            Assert.Equal("nonusa", loaded.Mirror);
            Assert.Equal("testzone", loaded.InfoMirror);
            Assert.Equal("http://127.0.0.1:8080/services", loaded.ServicesHost);
            Assert.Equal(@"C:\Updater\updater.exe", loaded.UpdaterPath);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UPDATER_KEY))
            {
                // The mirror is stored under the value name "mirror" in the updater key.
                Assert.Equal("nonusa", key.GetValue("mirror"));
            }
        }

        [Fact]
        public void SetLastUpdateReadsBack()
        {
            // The time carries milliseconds, so the round trip has to keep millisecond precision.
            DateTime checkedAt = new DateTime(2026, 3, 4, 5, 6, 7, 890, DateTimeKind.Local);
            new UpdaterSettings().SetLastUpdate(checkedAt);
            Assert.Equal(checkedAt, new UpdaterSettings().LastCheckForUpdate);
            // SetLastUpdate with no status records None.
            Assert.Equal(LastUpdateStatus.None, new UpdaterSettings().LastUpdateStatus);

            LastUpdateStatus recorded = (LastUpdateStatus)2;
            new UpdaterSettings().SetLastUpdate(checkedAt.AddDays(1), recorded);
            UpdaterSettings loaded = new UpdaterSettings();
            Assert.Equal(checkedAt.AddDays(1), loaded.LastCheckForUpdate);
            Assert.Equal(recorded, loaded.LastUpdateStatus);
            // SetLastUpdate writes only the update fields, so Mirror keeps its default.
            Assert.Equal("usa", loaded.Mirror);
        }

        /// <summary>
        /// The download host accepts only the names "nonusa" and "usa" or an https address on the
        /// updates.example domain; "testzone", plain http and other hosts fall back to s3us, and an
        /// empty mirror gives an empty string. The info host also accepts "testzone" and sends
        /// empty input to s3us.
        /// </summary>
        [Theory]
        [InlineData("nonusa", "http://s3.updates.example", "http://s3.updates.example")]
        [InlineData("usa", "http://s3us.updates.example", "http://s3us.updates.example")]
        [InlineData("testzone", "http://s3us.updates.example", "http://s3testzone.updates.example")]
        [InlineData("https://eu.updates.example", "https://eu.updates.example", "https://eu.updates.example")]
        [InlineData("http://eu.updates.example", "http://s3us.updates.example", "http://s3us.updates.example")]
        [InlineData("https://elsewhere.test", "http://s3us.updates.example", "http://s3us.updates.example")]
        [InlineData("", "", "http://s3us.updates.example")]
        public void MirrorsGiveTheirHosts(string mirror, string downloadHost, string infoHost)
        {
            UpdaterSettings settings = new UpdaterSettings { Mirror = mirror, InfoMirror = mirror };

            Assert.Equal(downloadHost, settings.GetDownloadHostURL());
            Assert.Equal(infoHost, settings.GetInfoHostURL());
        }

        [Fact]
        public void ProviderFactoryServesRegisteredCollectionsOnly()
        {
            Assert.IsType<UpdaterSettingsProvider>(SettingsProviderFactory.GetProvider(new UpdaterSettings()));
            // Constructing a collection type that has no registered provider throws
            // NullReferenceException with this message.
            NullReferenceException e = Assert.Throws<NullReferenceException>(() => new UnregisteredSettings());
            Assert.Equal("A setting must be registered for each collection type.", e.Message);
        }

        [Fact]
        public void BbRegistryReadsTheProductKey()
        {
            // Writes the value that BbRegistry reads; no LicenseKey value is written, so that
            // property is expected to be null.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CyviNo\CALVENIX"))
            {
                key.SetValue("RepositoryPath", @"\\server\share\Repository");
            }
            BbRegistry registry = new BbRegistry();

            Assert.Equal(@"\\server\share\Repository", registry.RepositoryPath);
            Assert.Null(registry.LicenseKey);
        }
    }
}
