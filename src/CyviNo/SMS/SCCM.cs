namespace CyviNo.SMS
{
    using System;
    using System.IO;
    using System.Management;
    using System.Threading;

    using Delegates;
    using Interfaces;
    using Log;

    /// <summary>
    /// SystemCenter Configuration Manager (SCCM) Class
    /// </summary>
    public class SCCM : ICancellable, IBusy, IReportProgress
    {
        public CancellationToken CancellationToken { get; set; }

        public bool IsBusy { get; private set; }

        public event ProgressReportDelegate ProgressChanged;

        public void ReportProgress(long current, long total, bool indeterminate, string message) => this.ProgressChanged?.Invoke(current, total, indeterminate, message);

        /// <summary>
        /// Gets or sets the logging object
        /// </summary>
        public TextLog2 Log { get; set; } = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="SCCM" /> class
        /// </summary>
        public SCCM()
        {

        }

        /// <summary>
        /// Finalizes an instance of the <see cref="SCCM" /> class
        /// </summary>
        ~SCCM()
        {

        }

        /// <summary>
        /// Outputs the SCCM Properties to the Log
        /// </summary>
        public void LogSMSProperties()
        {
            // Every path ends with RestoreIndent, so the caller's indentation is unchanged
            // afterward. Each Utilities getter opens the registry again.
            this.Log?.StoreIndent();

            // MDT
            this.Log?.Write("MDT");
            this.Log?.Write();
            this.Log?.IncreaseIndent();

            // IsInstalled
            this.Log?.Write("Installed:\t\t" + (Utilities.MDT_Installed ? "true" : "false"));

            // Installation Directory
            this.Log?.Write("Directory:\t\t" + Utilities.MDT_InstallationDirectory);

            // Version
            this.Log?.Write("Version:\t\t" + Utilities.MDT_Version);

            this.Log?.DecreaseIndent();
            this.Log?.Write();

            // SMS
            this.Log?.Write("SMS");
            this.Log?.Write();

            this.Log?.IncreaseIndent();

            // Domain
            this.Log?.Write("Domain:\t\t\t" + Utilities.SMS_Domain);

            // SMS Installation Directory
            this.Log?.Write("Installation Directory:\t" + Utilities.SMS_InstallationDirectory);

            // Parent Server
            this.Log?.Write("Parent Server:\t\t" + Utilities.SMS_ParentServer);

            // Parent Site Code
            this.Log?.Write("Parent Site Code:\t\t" + Utilities.SMS_ParentSiteCode);

            // Server
            this.Log?.Write("Server:\t\t\t" + Utilities.SMS_Server);

            // Site Code
            this.Log?.Write("Site Code:\t\t" + Utilities.SMS_SiteCode);

            // Site Identifier
            this.Log?.Write("Site ID:\t\t" + Utilities.SMS_SiteID);

            // Site Name
            this.Log?.Write("Site Name:\t\t" + Utilities.SMS_SiteName);

            // Site Number
            this.Log?.Write("Site Number:\t\t" + Utilities.SMS_SiteNumber);

            // Site Server
            this.Log?.Write("Site Server:\t\t" + Utilities.SMS_SiteServer);

            // Site Server Domain
            this.Log?.Write("Site Server Domain:\t" + Utilities.SMS_SiteServerDomain);

            // Site Type
            this.Log?.Write("Site Type:\t\t" + Utilities.SMS_SiteType);

            // Version
            this.Log?.Write("Version:\t\t" + Utilities.SMS_FullVersion);

            this.Log?.Write();
            this.Log?.RestoreIndent();
        }

        public void LogPackages()
        {
            // Connects to the site namespace on the host named by the Site Name registry value. If
            // either value is null, the path is malformed and Connect throws.
            var scope = new ManagementScope("\\\\" + Utilities.SMS_SiteName + "\\root\\sms\\Site_" + Utilities.SMS_SiteCode);
            scope.Connect();

            var query = new ObjectQuery("SELECT * From SMS_Package");
            var searcher = new ManagementObjectSearcher(scope, query);

            foreach (ManagementObject pkg in searcher.Get()) {
                // A package without a source path is listed with an empty one. A null Name throws
                // a NullReferenceException here and ends the listing.
                this.Log?.Write("Name:\t" + pkg["Name"].ToString());
                this.Log?.Write("PSP:\t" + pkg["PkgSourcePath"]);
                this.Log?.Write();
            }
        }

        /// <summary>
        /// Writes a new SMS_Package through WMI. Put sends it to the provider. Nothing checks for
        /// an existing package of the same name first.
        /// </summary>
        public void CreatePackage()
        {
            var scope = new ManagementScope("\\\\" + Utilities.SMS_SiteName + "\\root\\sms\\Site_" + Utilities.SMS_SiteCode);
            scope.Connect();

            var cls = new ManagementClass("SMS_Package") { Scope = scope };
            ManagementObject pkg = cls.CreateInstance();

            pkg["Name"] = "Universal Imaging Utility";
            pkg["Description"] = "Test Package";
            // Same source flag value as Package_Create.
            pkg["PkgSourceFlag"] = 2;
            pkg["PkgSourcePath"] = @"C:";
            pkg.Put();
        }

        /// <summary>
        /// Deletes every package whose name matches exactly, which may be more than one. Comparison
        /// is case-sensitive.
        /// </summary>
        public void DeletePackage()
        {
            var scope = new ManagementScope("\\\\" + Utilities.SMS_SiteName + "\\root\\sms\\Site_" + Utilities.SMS_SiteCode);
            scope.Connect();

            var query = new ObjectQuery("SELECT * From SMS_Package");
            var searcher = new ManagementObjectSearcher(scope, query);

            foreach (ManagementObject pkg in searcher.Get()) {
                // A package with a null Name throws a NullReferenceException here and stops the
                // deletion loop.
                if (pkg["Name"].ToString() == "Universal Imaging Utility") {
                    pkg.Delete();
                }
            }
        }

        /// <summary>
        /// Creates the SCCM package.
        /// </summary>
        /// <param name="packagePath">The package path.</param>
        /// <returns>True if the package was created; otherwise false.</returns>
        public bool Package_Create(string packagePath)
        {
            // Each early return restores the stored indent, so the log indentation stays balanced
            // on every exit path.
            this.Log?.StoreIndent();
            this.Log?.Write("Creating CALVENIX Package for SMS (SCCM)");
            this.Log?.Write();
            this.Log?.IncreaseIndent();

            // Make sure the path is valid
            if (string.IsNullOrEmpty(packagePath)) {
                this.Log?.Write(TextLog2.LogLevels.WARNING, "The provided Package Path is NULL or empty. Package creation cancelled.");
                this.Log?.Write();
                this.Log?.RestoreIndent();
                return false;
            }

            // Make sure the packagePath exists
            if (!Directory.Exists(packagePath)) {
                this.Log?.Write(TextLog2.LogLevels.WARNING, "The provided Package Path does not exist. Package creation cancelled.");
                this.Log?.Write();
                this.Log?.RestoreIndent();
                return false;
            }

            // Make sure the package does not already exist
            if (this.Package_Exists()) {
                this.Log?.Write(TextLog2.LogLevels.WARNING, "A CALVENIX Package already exists. Package creation cancelled.");
                this.Log?.Write();
                this.Log?.RestoreIndent();
                return false;
            }

            // variables
            string packageName = "Universal Imaging Utility";
            string description = "The executable and driver files required for the Universal Imaging Utility.";

            string scope = "\\\\" + Utilities.SMS_SiteName + "\\root\\SMS\\Site_" + Utilities.SMS_SiteCode;

            // create the package
            try {
                var ms = new ManagementScope(scope);
                ms.Connect();

                var cls = new ManagementClass("SMS_Package") { Scope = ms };
                ManagementObject pkg = cls.CreateInstance();

                pkg["Name"] = packageName;
                pkg["Description"] = description;
                pkg["PkgSourceFlag"] = 2;   // Source files stored on SCCM server
                pkg["PkgSourcePath"] = packagePath;
                pkg.Put();
            }
            catch (Exception e) {
                this.Log?.Write(TextLog2.LogLevels.ERROR, "Error creating Package: " + e.Message);

                if (e.InnerException != null) {
                    this.Log?.Write(TextLog2.LogLevels.ERROR, "Inner Exception: " + e.InnerException.Message);
                }

                this.Log?.Write();
                this.Log?.RestoreIndent();
                return false;
            }

            // output results
            this.Log?.Write("Created Package:");
            this.Log?.IncreaseIndent();

            this.Log?.Write("Name:\t" + packageName);
            this.Log?.Write("Description:\t" + description);
            this.Log?.Write(TextLog2.LogLevels.DEBUG, "Source Flag:\t2");
            this.Log?.Write("Source Path:\t" + packagePath);

            this.Log?.Write();
            this.Log?.RestoreIndent();
            return true;
        }

        /// <summary>
        /// Whether the site holds a CALVENIX package (the name Package_Create gives it). A site
        /// that cannot be reached is logged and counts as holding none.
        /// </summary>
        public bool Package_Exists()
        {
            try {
                return this.Package_Find().Count > 0;
            }
            catch (Exception e) {
                this.Log?.Write(TextLog2.LogLevels.ERROR, "Error looking for the Package: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Logs each CALVENIX package as Package_Create logs the one it creates.
        /// </summary>
        /// <returns>True if a package was found; otherwise false.</returns>
        public bool Package_Details()
        {
            return this.Package_ForEach("Package Details:", "No CALVENIX Package exists.", pkg => { });
        }

        /// <summary>
        /// Deletes each CALVENIX package, as DeletePackage does, and logs it.
        /// </summary>
        /// <returns>True if a package was deleted; otherwise false.</returns>
        public bool Package_Delete()
        {
            return this.Package_ForEach("Deleted Package:", "No CALVENIX Package exists. Nothing was deleted.", pkg => pkg.Delete());
        }

        public bool Plugin_Install() => true;

        private const string PACKAGE_NAME = "Universal Imaging Utility";

        private System.Collections.Generic.List<ManagementObject> Package_Find()
        {
            var scope = new ManagementScope("\\\\" + Utilities.SMS_SiteName + "\\root\\SMS\\Site_" + Utilities.SMS_SiteCode);
            scope.Connect();

            var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * From SMS_Package"));
            var packages = new System.Collections.Generic.List<ManagementObject>();
            foreach (ManagementObject pkg in searcher.Get()) {
                if (pkg["Name"]?.ToString() == PACKAGE_NAME) {
                    packages.Add(pkg);
                }
            }
            return packages;
        }

        /// <summary>
        /// Runs action on each CALVENIX package and logs it under header; logs missing when there
        /// is none, and any error.
        /// </summary>
        private bool Package_ForEach(string header, string missing, Action<ManagementObject> action)
        {
            this.Log?.StoreIndent();
            try {
                var packages = this.Package_Find();
                if (packages.Count == 0) {
                    this.Log?.Write(TextLog2.LogLevels.WARNING, missing);
                    this.Log?.Write();
                    this.Log?.RestoreIndent();
                    return false;
                }
                foreach (ManagementObject pkg in packages) {
                    action(pkg);
                    this.Log?.Write(header);
                    this.Log?.IncreaseIndent();
                    this.Log?.Write("Name:\t" + pkg["Name"]);
                    this.Log?.Write("Description:\t" + pkg["Description"]);
                    this.Log?.Write(TextLog2.LogLevels.DEBUG, "Source Flag:\t" + pkg["PkgSourceFlag"]);
                    this.Log?.Write("Source Path:\t" + pkg["PkgSourcePath"]);
                    this.Log?.Write();
                    this.Log?.DecreaseIndent();
                }
            }
            catch (Exception e) {
                this.Log?.Write(TextLog2.LogLevels.ERROR, "Error reaching the Package: " + e.Message);
                this.Log?.Write();
                this.Log?.RestoreIndent();
                return false;
            }
            this.Log?.RestoreIndent();
            return true;
        }
    }
}
