/*
 * Reads details of a locally installed Configuration Manager console, site system (SMS) and MDT
 * snap-in from the registry, and turns version strings into labels. Each of the three *_REGKEY
 * getters opens a root key in the 32-bit and 64-bit views and returns the first one whose marker
 * value is non-empty. Every other property calls its getter afresh, disposes the returned key
 * through using, and reads one value, so each property read reopens registry keys. Most string
 * properties swallow exceptions and return null. SMS_IsInstalled depends on SMS_FullVersion, while
 * ConfigMgr_Version depends on ConfigMgr_IsInstalled and ConfigMgr_UIInstallationDirectory.
 */
namespace CyviNo.SMS
{
    using System;
    using System.Diagnostics;
    using System.IO;

    using Microsoft.Win32;

    /// <summary>
    /// Nothing is cached, so each property read goes back to the registry or file system, and two
    /// reads can disagree if the machine changes in between.
    /// </summary>
    public static class Utilities
    {
        #region Configuration Manager

        /// <summary>
        /// Gets the local configuration manager registry key
        /// </summary>
        public static RegistryKey ConfigMgr_REGKEY
        {
            // Candidates are tried in a fixed order: ConfigMgr 32-bit, ConfigMgr 64-bit,
            // ConfigMgr10 32-bit, then ConfigMgr10 64-bit. The first whose Setup\UI Installation
            // Directory is non-empty is returned still open, and the caller owns it and disposes
            // it, as every property below does with using. A value of non-string type makes the
            // cast throw, and this getter catches nothing.
            get {
                // Both the 32-bit and 64-bit registry views are checked because the key may be
                // written to either one depending on installer bitness.
                // The returned key's other view of the same path is left open: where both views
                // are one store (Mono), closing it would close the returned key too.
                RegistryKey configMgrX86Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\ConfigMgr");
                RegistryKey configMgrX64Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\ConfigMgr");

                RegistryKey configMgr10X86Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\ConfigMgr10");
                RegistryKey configMgr10X64Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\ConfigMgr10");

                // Test values instead of the main key
                if (!string.IsNullOrEmpty((string)configMgrX86Key?.OpenSubKey("Setup")?.GetValue("UI Installation Directory"))) {
                    // Close the other keys
                    configMgr10X86Key?.Close();
                    configMgr10X64Key?.Close();
                    // Returning here skips the 64-bit check, so when both views qualify the 32-bit
                    // ConfigMgr key is reported.
                    return configMgrX86Key;
                }

                // Test values instead of the main key
                if (!string.IsNullOrEmpty((string)configMgrX64Key?.OpenSubKey("Setup")?.GetValue("UI Installation Directory"))) {
                    // Close the other keys
                    configMgr10X86Key?.Close();
                    configMgr10X64Key?.Close();
                    return configMgrX64Key;
                }

                // Test values instead of the main key
                if (!string.IsNullOrEmpty((string)configMgr10X86Key?.OpenSubKey("Setup")?.GetValue("UI Installation Directory"))) {
                    // Close the other keys
                    configMgrX86Key?.Close();
                    configMgrX64Key?.Close();
                    // ConfigMgr10 is consulted only when neither ConfigMgr view qualified, so a
                    // ConfigMgr key with an install directory wins over any ConfigMgr10 key.
                    return configMgr10X86Key;
                }

                // Test values instead of the main key
                if (!string.IsNullOrEmpty((string)configMgr10X64Key?.OpenSubKey("Setup")?.GetValue("UI Installation Directory"))) {
                    // Close the other keys
                    configMgrX86Key?.Close();
                    configMgrX64Key?.Close();
                    return configMgr10X64Key;
                }

                configMgrX86Key?.Close();
                configMgrX64Key?.Close();
                configMgr10X86Key?.Close();
                configMgr10X64Key?.Close();

                // Null means no candidate qualified; all four keys are closed by this point, so
                // the caller has nothing to dispose.
                return null;
            }
        }

        public static bool ConfigMgr_IsInstalled
        {
            get {
                // True exactly when ConfigMgr_REGKEY found a qualifying key; the key is opened
                // here only to be disposed.
                using (RegistryKey regKey = ConfigMgr_REGKEY) {
                    return !(regKey == null);
                }
            }
        }

        public static string ConfigMgr_UIInstallationDirectory
        {
            get {
                string registryValue = null;

                try {
                    // Registry errors are swallowed and produce null.
                    using (RegistryKey regKey = ConfigMgr_REGKEY) {
                        // This is the same value ConfigMgr_REGKEY tested, so it is non-empty
                        // whenever ConfigMgr_IsInstalled is true, barring a registry change
                        // between the two reads.
                        registryValue = (string)regKey?.OpenSubKey("Setup")?.GetValue("UI Installation Directory");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string ConfigMgr_ConnectionServer
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = ConfigMgr_REGKEY) {
                        // A missing level anywhere in the AdminUI\Connection path short-circuits
                        // to null without throwing.
                        registryValue = (string)regKey?.OpenSubKey("AdminUI")?.OpenSubKey("Connection")?.GetValue("Server");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string ConfigMgr_Version
        {
            get {
                // The guard ensures the directory used below comes from a qualifying key; if
                // nothing were installed, Path.Combine would receive null and throw
                // ArgumentNullException.
                if (!ConfigMgr_IsInstalled) {
                    return string.Empty;
                }

                // The build number is not available in the registry, so the console binaries' file version is used.
                string adminFile = Path.Combine(ConfigMgr_UIInstallationDirectory, @"bin\Microsoft.ConfigurationManagement.dll");
                string adminExe = Path.Combine(ConfigMgr_UIInstallationDirectory, @"bin\Microsoft.ConfigurationManagement.exe");

                // The .exe is preferred and read through FileVersion; the .dll is only a fallback
                // and is read through ProductVersion. A version string the Version constructor
                // cannot parse throws, and nothing here catches it. When neither file exists, the
                // result is an empty string, the same as when nothing is installed.
                if (File.Exists(adminExe)) {
                    return new Version(FileVersionInfo.GetVersionInfo(adminExe).FileVersion).ToString();
                }
                else {
                    if (File.Exists(adminFile)) {
                        return new Version(FileVersionInfo.GetVersionInfo(adminFile).ProductVersion).ToString();
                    }
                }

                return string.Empty;
            }
        }
        #endregion

        #region System Center Configuration Manager

        /// <summary>
        /// Gets the local System Center Configuration Manager registry key
        /// </summary>
        public static RegistryKey SMS_REGKEY
        {
            get {
                // A key counts only if Setup\Full Version is non-empty. The 32-bit view wins when
                // both views qualify.
                // The returned key's other view of the same path is left open: where both views
                // are one store (Mono), closing it would close the returned key too.
                RegistryKey x86Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\SMS");
                RegistryKey x64Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\SMS");


                // Test values instead of the main key
                if (!string.IsNullOrEmpty((string)x86Key?.OpenSubKey("Setup")?.GetValue("Full Version"))) {
                    return x86Key;
                }

                // Test values instead of the main key
                if (!string.IsNullOrEmpty((string)x64Key?.OpenSubKey("Setup")?.GetValue("Full Version"))) {
                    return x64Key;
                }

                // Both views are closed only on this path; when one view qualifies, the returned
                // key belongs to the caller, who disposes it.
                x86Key?.Close();
                x64Key?.Close();
                return null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [SMS installed].
        /// </summary>
        public static bool SMS_IsInstalled
        {
            get {
                // Using the full version vs the registry key, because if SMS is installed this this field will never be empty or null.
                if (string.IsNullOrEmpty(SMS_FullVersion)) {
                    // SMS_FullVersion swallows every registry error and returns null, so a failure
                    // reads as not installed rather than throwing.
                    return false;
                }

                return true;
            }
        }

        public static string SMS_Domain
        {
            get {
                string registryValue = null;

                try {
                    // Any exception, including a non-string value failing the cast, yields null.
                    using (RegistryKey regKey = SMS_REGKEY) {
                        // The string-cast SMS_ values below all follow this pattern: a fresh
                        // SMS_REGKEY, the Identification subkey and one named value, with null
                        // when the key, subkey or value is missing.
                        registryValue = (string)regKey?.OpenSubKey("Identification")?.GetValue("Domain");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string SMS_InstallationDirectory
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = SMS_REGKEY) {
                        registryValue = (string)regKey?.OpenSubKey("Identification")?.GetValue("Installation Directory");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string SMS_ParentServer
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = SMS_REGKEY) {
                        registryValue = (string)regKey?.OpenSubKey("Identification")?.GetValue("Parent Server");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string SMS_ParentSiteCode
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = SMS_REGKEY) {
                        registryValue = (string)regKey?.OpenSubKey("Identification")?.GetValue("Parent Site Code");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string SMS_Server
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = SMS_REGKEY) {
                        registryValue = (string)regKey?.OpenSubKey("Identification")?.GetValue("Server");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string SMS_SiteCode
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = SMS_REGKEY) {
                        registryValue = (string)regKey?.OpenSubKey("Identification")?.GetValue("Site Code");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string SMS_SiteID
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = SMS_REGKEY) {
                        registryValue = (string)regKey?.OpenSubKey("Identification")?.GetValue("Site ID");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string SMS_SiteName
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = SMS_REGKEY) {
                        registryValue = (string)regKey?.OpenSubKey("Identification")?.GetValue("Site Name");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string SMS_SiteNumber
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = SMS_REGKEY) {
                        // ToString is used instead of a cast, so a value of any registry type,
                        // DWORD included, comes back as text. If Site Number is absent, GetValue
                        // returns null, ToString throws inside the try, and the result is null; a
                        // missing key or subkey short-circuits the whole chain to null.
                        registryValue = regKey?.OpenSubKey("Identification")?.GetValue("Site Number").ToString();
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string SMS_SiteServer
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = SMS_REGKEY) {
                        registryValue = (string)regKey?.OpenSubKey("Identification")?.GetValue("Site Server");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string SMS_SiteServerDomain
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = SMS_REGKEY) {
                        registryValue = (string)regKey?.OpenSubKey("Identification")?.GetValue("Site Server Domain");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string SMS_SiteType
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = SMS_REGKEY) {
                        // Read the same way as SMS_SiteNumber, so a DWORD 2 comes back as "2", the
                        // form SMS_GetSiteTypeLabel turns into "Primary".
                        registryValue = regKey?.OpenSubKey("Identification")?.GetValue("Site Type").ToString();
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string SMS_FullVersion
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = SMS_REGKEY) {
                        // This is the value SMS_REGKEY tests, so it is non-empty exactly when a
                        // key was found, barring a change between the two reads.
                        registryValue = (string)regKey?.OpenSubKey("Setup")?.GetValue("Full Version");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        /// <summary>
        /// Only the exact strings "1", "2" and "4" are recognized; null, "3" or padded text such as
        /// " 2" all give "Unknown".
        /// </summary>
        public static string SMS_GetSiteTypeLabel(string type)
        {
            var result = string.Empty;
            switch (type) {
                case "1":
                result = "Secondary";
                break;

                case "2":
                result = "Primary";
                break;

                case "4":
                result = "CAS";
                break;

                default:
                result = "Unknown";
                break;
            }

            return result;
        }

        /// <summary>
        /// Gets the SMS Family from the (local) SMS version.
        /// </summary>
        /// <param name="version">The version.</param>
        /// <returns>SCCM_Families.</returns>
        public static SCCM_Families SMS_GetSMSFamily(Version version)
        {
            // Versions from 4.0.5931.0001 (2007 RTM) on are classified. Each bound is exclusive
            // at its upper end: 5.0.7711.0 is already v2012, and 5.0.7958.1000 is already v2012R2.
            if (version == null || version < new Version("4.0.5931.0001")) {
                return SCCM_Families.UNKNOWN;
            }
            else {
                // Worked case: 5.0.7804.1000 is not below 5.0.7711.0 but is below 5.0.7958.1000,
                // so it is v2012. 5.0.8740.1003 passes both bounds and is v2012R2.
                if (version < new Version("5.0.7711.0")) {
                    return SCCM_Families.v2007;
                }
                else {
                    if (version < new Version("5.0.7958.1000")) {
                        return SCCM_Families.v2012;
                    }
                    else {
                        return SCCM_Families.v2012R2;
                    }
                }
            }
        }

        public static string SMS_GetVersionLabel(string version)
        {
            // A null or unparseable string falls back to new Version(), which is 0.0 with Build
            // and Revision of -1, so it matches no case and stays "Unknown". A three-part string
            // such as "5.0.7711" likewise has Revision -1 and fails every revision check.
            if (!Version.TryParse(version, out Version smsVersion)) {
                smsVersion = new Version();
            }

            var verLabel = "Unknown";

            // A label needs an exact match on every part the switch inspects: Major, Build and
            // Revision for 4.x, and Major, Minor 0, Build and Revision for 5.x. For example,
            // "5.00.8740.1003" parses to 5.0.8740.1003 and yields "1810", while 5.0.8740.1004
            // stays "Unknown".
            switch (smsVersion.Major) {
                case 4:
                // Minor is never examined for major 4, so "4.7.5931.1" is also labelled "2007
                // RTM".
                switch (smsVersion.Build) {
                    case 5931:
                    if (smsVersion.Revision == 1) {
                        verLabel = "2007 RTM";
                    }

                    break;

                    case 6221:
                    if (smsVersion.Revision == 1000) {
                        verLabel = "2007 SP1";
                    }

                    break;

                    case 6487:
                    switch (smsVersion.Revision) {
                        case 2000:
                        verLabel = "2007 SP2";
                        break;

                        case 2157:
                        verLabel = "2007 SP2 R3";
                        break;

                        case 2700:
                        verLabel = "2007 SP2 R2 with ICP2";
                        break;

                        case 2857:
                        verLabel = "2007 SP2 R3 with ICP2";
                        break;
                    }

                    break;
                }

                break;

                case 5:
                switch (smsVersion.Minor) {
                    case 0:
                    switch (smsVersion.Build) {
                        case 7711:
                        if (smsVersion.Revision == 0) {
                            verLabel = "2012 RTM";
                        }

                        break;

                        case 7804:
                        switch (smsVersion.Revision) {
                            case 1000:
                            verLabel = "2012 SP1";
                            break;

                            case 1202:
                            verLabel = "2012 SP1 CU1";
                            break;

                            case 1300:
                            verLabel = "2012 SP1 CU2";
                            break;

                            case 1400:
                            verLabel = "2012 SP1 CU3";
                            break;

                            case 1500:
                            verLabel = "2012 SP1 CU4";
                            break;

                            case 1600:
                            verLabel = "2012 SP1 CU5";
                            break;
                        }

                        break;

                        // http://www.enhansoft.com/products/configmgr/build-numbers-listing/5-00-7958-1203
                        case 7958:
                        switch (smsVersion.Revision) {
                            case 1000:
                            verLabel = "2012 R2";
                            break;

                            case 1203:
                            verLabel = "2012 R2 CU1";
                            break;

                            case 1303:
                            verLabel = "2012 R2 CU2";
                            break;

                            case 1401:
                            verLabel = "2012 R2 CU3";
                            break;

                            case 1501:
                            verLabel = "2012 R2 CU4";
                            break;

                            case 1604:
                            verLabel = "2012 R2 CU5";
                            break;
                        }

                        break;

                        // http://www.enhansoft.com/products/configmgr/build-numbers-listing/5-00-8239-1403
                        case 8239:
                        switch (smsVersion.Revision) {
                            case 1000:
                            verLabel = "2012 R2 SP1";
                            break;

                            case 1203:
                            verLabel = "2012 R2 SP1 CU1";
                            break;

                            case 1301:
                            verLabel = "2012 R2 SP1 CU2";
                            break;

                            case 1403:
                            verLabel = "2012 R2 SP1 CU3";
                            break;
                        }

                        break;

                        case 8325:
                        if (smsVersion.Revision == 1000) {
                            verLabel = "1511";
                        }

                        break;

                        case 8355:
                        switch (smsVersion.Revision) {
                            case 1000:
                            verLabel = "1602";
                            break;

                            case 1306:
                            verLabel = "1602 (Update Rollup 1)";
                            break;
                        }

                        break;

                        case 8412:
                        switch (smsVersion.Revision) {
                            case 1000:
                            verLabel = "1606";
                            break;

                            case 1007:
                            verLabel = "1606 (Update Rollup 1)";
                            break;

                            case 1307:
                            verLabel = "1606 (Update Rollup 2)";
                            break;
                        }

                        break;

                        // Several consecutive revisions share one label here; any revision not
                        // listed, such as 1010, leaves "Unknown".
                        case 8458:
                        switch (smsVersion.Revision) {
                            case 1000:
                            case 1001:
                            case 1002:
                            case 1003:
                            case 1004:
                            case 1005:
                            verLabel = "1610";
                            break;

                            case 1006:
                            case 1007:
                            case 1008:
                            verLabel = "1610  (Update 1)";
                            break;

                            case 1009:
                            verLabel = "1610 (Interoperability Update)";
                            break;
                        }

                        break;

                        case 8498:
                        switch (smsVersion.Revision) {
                            case 1000:
                            case 1001:
                            case 1002:
                            case 1003:
                            case 1004:
                            case 1005:
                            case 1006:
                            case 1007:
                            verLabel = "1702";
                            break;

                            case 1711:
                            verLabel = "1702 (Update Rollup 2)";
                            break;
                        }

                        break;

                        case 8540:
                        switch (smsVersion.Revision) {
                            case 1000:
                            verLabel = "1706";
                            break;

                            case 1005:
                            verLabel = "1706 (Update 1)";
                            break;

                            case 1007:
                            verLabel = "1706 (Update 2)";
                            break;

                            case 1611:
                            verLabel = "1706 (Update Rollup 1)";
                            break;
                        }

                        break;

                        case 8577:
                        switch (smsVersion.Revision) {
                            case 1000:
                            verLabel = "1710";
                            break;

                            case 1108:
                            verLabel = "1710 (Update Rollup 1)";
                            break;

                            case 1115:
                            verLabel = "1710 (Update Rollup 2)";
                            break;
                        }

                        break;

                        case 8634:
                        switch (smsVersion.Revision) {
                            case 1007:
                            verLabel = "1802";
                            break;

                            case 1813:
                            verLabel = "1802 (Update Rollup)";
                            break;
                        }

                        break;

                        case 8692:
                        if (smsVersion.Revision == 1003) {
                            verLabel = "1806";
                        }

                        break;

                        case 8740:
                        if (smsVersion.Revision == 1003) {
                            verLabel = "1810";
                        }

                        break;
                    }

                    break;
                }

                break;
            }

            return verLabel;
        }
        #endregion

        #region Microsoft Deployment Toolkit

        public static RegistryKey MDT_REGKEY
        {
            get {
                // The MMC snap-in key is checked in both views; its own Version value decides. The
                // 32-bit view wins when both qualify.
                // The returned key's other view of the same path is left open: where both views
                // are one store (Mono), closing it would close the returned key too.
                RegistryKey x86Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\MMC\SnapIns\FX:{ffb8695a-66b4-4929-abb6-15cb8bd2ae3d}");
                RegistryKey x64Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\MMC\SnapIns\FX:{ffb8695a-66b4-4929-abb6-15cb8bd2ae3d}");

                // Test values instead of the main key
                if (!string.IsNullOrEmpty((string)x86Key?.GetValue("Version"))) {
                    // Unlike the other two keys, the deciding value sits directly on the snap-in
                    // key rather than in a Setup subkey.
                    return x86Key;
                }

                // Test values instead of the main key
                if (!string.IsNullOrEmpty((string)x64Key?.GetValue("Version"))) {
                    return x64Key;
                }

                // Both views are closed only when neither has a Version value; otherwise the
                // caller disposes the returned key.
                x86Key?.Close();
                x64Key?.Close();

                return null;
            }
        }

        public static string MDT_Version
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = MDT_REGKEY) {
                        // When MDT_REGKEY returns null, the GetValue call throws inside the try,
                        // so the result is still null; a Version value of non-string type also
                        // ends as null.
                        registryValue = (string)regKey.GetValue("Version");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static string MDT_InstallationDirectory
        {
            get {
                string registryValue = null;

                try {
                    using (RegistryKey regKey = MDT_REGKEY) {
                        // ApplicationBase comes from the same snap-in key whose Version decided
                        // the match, so it is null whenever that value is absent, even if
                        // MDT_Installed is true.
                        registryValue = (string)regKey.GetValue("ApplicationBase");
                    }
                }
                catch (Exception) {
                }

                return registryValue;
            }
        }

        public static bool MDT_Installed
        {
            get {
                using (RegistryKey regKey = MDT_REGKEY) {
                    // True when either view's snap-in key has a non-empty Version. Unlike in
                    // MDT_Version, a non-string Version value throws here, because nothing is
                    // caught.
                    return !(regKey == null);
                }
            }
        }

        public static string MDT_GetVersionLabel(string version)
        {
            if (!Version.TryParse(version, out Version mdtVersion)) {
                mdtVersion = new Version();
            }

            var verLabel = "Unknown";

            // Only major version 6 is mapped, and within it only Minor and Build are matched;
            // Revision is ignored, so "6.3.8456.1000" and "6.3.8456.0" both give "8456". A null or
            // unparseable string becomes 0.0 and stays "Unknown".
            if (mdtVersion.Major == 6) {
                switch (mdtVersion.Minor) {
                    case 1:
                    switch (mdtVersion.Build) {
                        case 2369:
                        verLabel = "2012";
                        break;

                        case 2373:
                        verLabel = "2012 Update 1";
                        break;
                    }

                    break;

                    case 2:
                    if (mdtVersion.Build == 5019) {
                        verLabel = "2013";
                    }

                    break;

                    case 3:
                    switch (mdtVersion.Build) {
                        case 8290:
                        verLabel = "2013 Update 1";
                        break;

                        case 8298:
                        verLabel = "2013 Update 1 R2";
                        break;

                        case 8330:
                        verLabel = "2013 Update 2";
                        break;

                        case 8443:
                        verLabel = "8443";
                        break;

                        case 8450:
                        verLabel = "8450";
                        break;

                        case 8456:
                        verLabel = "8456";
                        break;
                    }

                    break;
                }
            }

            return verLabel;
        }
        #endregion
    }
}
