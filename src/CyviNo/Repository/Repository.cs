/*
 * Checks a driver repository folder on a local drive or a network share, builds its standard
 * subfolder layout, totals its files, reads its discovery tool analyses and opens its .udb
 * databases to collect their properties and, on request, their drivers. Analyze is the entry
 * point: CheckAccessibility fills AccessError, and a non-empty AccessError stops both Analyze and
 * Databases_Analyze before they touch the disk. Settings_Initialize loads Settings.ini into
 * Settings and then hooks Settings_PropertyChanged, which writes the file back after each change.
 * Database analysis runs its files in parallel, raises ProgressChanged from worker threads and
 * shares the RepositoryManager singleton for its threading flag and license key.
 */
namespace CyviNo.Repository {
    using CyviNo.Azure;
    using CyviNo.Delegates;
    using CyviNo.Enumerations;
    using CyviNo.Interfaces;
    using CyviNo.IO;
    using CyviNo.Log;
    using CyviNo.Network;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Data.SqlServerCe;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// One repository root shown in a property grid. Most path, file and version properties are
    /// hidden from the grid and stay unset until Analyze gets past the access check.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class Repository : IReportProgress {
        public event ProgressReportDelegate ProgressChanged;
        /// <summary>
        /// Forwards a progress step to the ProgressChanged subscribers and does nothing when there
        /// are none. Databases_Analyze calls it inside its lock, so handlers run on parallel worker
        /// threads and must marshal to a UI thread themselves.
        /// </summary>
        public void ReportProgress(long currentStep, long totalSteps, bool indeterminate, string message) {
            this.ProgressChanged?.Invoke(currentStep, totalSteps, indeterminate, message);
        }

        #region Repository Fields
        [Browsable(false)]
        public RepositoryManager RepositoryManager {
            get {
                // Every repository shares the single RepositoryManager instance for its
                // Multithreaded flag and its license key.
                return RepositoryManager.Instance;
            }
        }
        /// <summary>
        /// The leading tabs in these display names make the rows sort ahead of untabbed ones when a
        /// grid orders them alphabetically, and more tabs sort higher: Accessible (three tabs)
        /// comes before Databases (two) and Files (Custom) (one).
        /// </summary>
        [Category("Universal Imaging Utility Repository")]
        [DisplayName("\t\t\tAccessible")]
        [Description("The Domain User Name being used to access the CALVENIX Repository with read/write access for servicing.")]
        [TypeConverter(typeof(AccessErrorConverter))]
        [ReadOnly(true)]
        public string AccessError {
            get; set;
        }
        [Browsable(false)]
        public string Label {
            get; set;
        }
        [Browsable(false)]
        public string Path {
            get; set;
        }
        [Browsable(false)]
        string PathINI {
            get; set;
        }
        // Taken by each Settings.ini rewrite, so two quick edits never write the file at once.
        private readonly object settingsFileLock = new object();
        [Category("Universal Imaging Utility Repository")]
        [DisplayName("\t\t\tDomain\\User Name")]
        [Description("The Domain\\User Name being used to access the CALVENIX Repository with read/write access for servicing.")]
        [TypeConverter(typeof(UserNameConverter))]
        [ReadOnly(true)]
        public string DomainUser {
            get; set;
        }
        [Category("Universal Imaging Utility Repository")]
        [DisplayName("\t\t\tPassword")]
        [Description("The Password associated with Domain\\User Name being used to access the CALVENIX Repository with read/write access for servicing.")]
        [TypeConverter(typeof(PasswordConverter))]
        [ReadOnly(true)]
        public string Password {
            get; set;
        }
        [Browsable(false)]
        public DirectoryInfo DirectoryInfo_Root {
            get; set;
        }
        [Browsable(false)]
        public DirectoryInfo DirectoryInfo_AMD64 {
            get; set;
        }
        [Browsable(false)]
        public DirectoryInfo DirectoryInfo_X86 {
            get; set;
        }
        [Browsable(false)]
        public DirectoryInfo DirectoryInfo_Components {
            get; set;
        }
        [Browsable(false)]
        public DirectoryInfo DirectoryInfo_Components_AMD64 {
            get; set;
        }
        [Browsable(false)]
        public DirectoryInfo DirectoryInfo_Components_X86 {
            get; set;
        }
        [Browsable(false)]
        public DirectoryInfo DirectoryInfo_Custom {
            get; set;
        }
        [Browsable(false)]
        public DirectoryInfo DirectoryInfo_ADKBasicCaptures {
            get; set;
        }
        [Browsable(false)]
        public DirectoryInfo DirectoryInfo_DiscoveryTool {
            get; set;
        }
        [Browsable(false)]
        public DirectoryInfo DirectoryInfo_Repository {
            get; set;
        }
        [Browsable(false)]
        public FileInfo FileInfo_RepositorySettings {
            get; set;
        }
        /// <summary>
        /// Points at uiuprep.exe in each of the four architecture folders. Analyze reads a file
        /// version from each into the matching Version property.
        /// </summary>
        [Browsable(false)]
        public FileInfo FileInfo_CALVENIXPrep_AMD64 {
            get; set;
        }
        [Browsable(false)]
        public FileInfo FileInfo_CALVENIXPrep_X86 {
            get; set;
        }
        [Browsable(false)]
        public FileInfo FileInfo_CALVENIXPrep_Components_AMD64 {
            get; set;
        }
        [Browsable(false)]
        public FileInfo FileInfo_CALVENIXPrep_Components_X86 {
            get; set;
        }
        [Browsable(false)]
        public Version Version_CALVENIXPrep_AMD64 {
            get; set;
        }
        [Browsable(false)]
        public Version Version_CALVENIXPrep_X86 {
            get; set;
        }
        [Browsable(false)]
        public Version Version_CALVENIXPrep_Components_AMD64 {
            get; set;
        }
        [Browsable(false)]
        public Version Version_CALVENIXPrep_Components_X86 {
            get; set;
        }
        [Category("Universal Imaging Utility Repository")]
        [DisplayName("\t\tDatabases")]
        [Description("The total number of CALVENIX Driver Databases within this CALVENIX Repository.")]
        [TypeConverter(typeof(CountConverter))]
        [ReadOnly(true)]
        public int Count_Databases {
            // Read live from the collection, so during a Databases_Analyze run it climbs as
            // workers add entries.
            get {
                return this.Databases.Count;
            }
        }
        [Category("Universal Imaging Utility Repository")]
        [DisplayName("\t\tFiles")]
        [Description("The total number of files within this CALVENIX Repository.")]
        [TypeConverter(typeof(CountConverter))]
        [ReadOnly(true)]
        public int Count_RepositoryFiles {
            // Counts only files inside the root's subfolders, walked to any depth. Files lying
            // directly in the root, Settings.ini among them, are left out.
            get; set;
        }
        [Category("Universal Imaging Utility Repository")]
        [DisplayName("\t\tSize")]
        [Description("The total size of this CALVENIX Repository.")]
        [TypeConverter(typeof(SizeConverter))]
        [ReadOnly(true)]
        public double Size_Repository {
            // Total size in bytes, held as a double and formatted with a size suffix when logged.
            get; set;
        }
        [Category("Universal Imaging Utility Repository")]
        [DisplayName("\tFiles (Custom)")]
        [Description("The total number of files within the Custom directory of this CALVENIX Repository.")]
        [TypeConverter(typeof(CountConverter))]
        [ReadOnly(true)]
        public int Count_CustomFiles {
            get; set;
        }
        [Category("Universal Imaging Utility Repository")]
        [DisplayName("\tSize (Custom)")]
        [Description("The total size of the Custom directory of this CALVENIX Repository.")]
        [TypeConverter(typeof(SizeConverter))]
        [ReadOnly(true)]
        public double Size_Custom {
            get; set;
        }
        [Browsable(false)]
        public TextLog2 Log {
            // Written to by CheckAccessibility, LogRepositoryDetails and by the parallel workers
            // in Databases_Analyze.
            get; set;
        } = new TextLog2();
        [Browsable(false)]
        public CALVENIXBlobManager UIUBM {
            get; set;
        } = new CALVENIXBlobManager();
        [Category("Universal Imaging Utility Repository")]
        [DisplayName("Settings")]
        [Description("Settings specific to this CALVENIX Repository and it's management. These settings are stored in the \"Settings.ini\" file in the root of the Repository.")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public Settings Settings {
            // Filled from Settings.ini by Settings_Initialize. Once the handler is attached, its
            // property changes are written back to the file.
            get; set;
        } = new Settings();
        [Category("Universal Imaging Utility Repository")]
        [DisplayName("Discovery Tool")]
        [Description("Represents the CALVENIX Discovery Tool analyses within this CALVENIX Repository's \"Discovery Tool\" directory. Discovery Tool Analysis files (*.uiudt) can be placed within this directory and used to pare the CALVENIX Repository to only provide driver support for the provided Make/Model(s).")]
        public DiscoveryTool DiscoveryTool {
            get; set;
        } = new DiscoveryTool();
        [DisplayName("CALVENIX Driver Databases")]
        [Description("Represents the CALVENIX Driver Databases that are present within this CALVENIX Repository.")]
        public DatabaseCollection Databases {
            get; set;
        } = new DatabaseCollection();
        #endregion

        #region Methods
        /// <summary>
        /// Builds nothing beyond the property initializers. Set Path, plus the credentials for a
        /// share, then call Analyze.
        /// </summary>
        public Repository() {

        }
        /// <summary>
        /// Checks access first and returns at once on failure, so on an unreachable path no folders
        /// are created and every count keeps its last value.
        /// </summary>
        public void Analyze() {
            CheckAccessibility();
            if (!string.IsNullOrEmpty(AccessError)) {
                return;
            }

            // The root must be set before Settings_Initialize, which builds the settings path from
            // its FullName.
            DirectoryInfo_Root = new DirectoryInfo(Path);
            Settings_Initialize();

            // CreateSubdirectory returns the folder when it already exists and creates it
            // otherwise, so running Analyze on an empty folder lays out the whole structure. The
            // Components AMD64 and X86 folders sit under Components, not under the root.
            DirectoryInfo_AMD64 = DirectoryInfo_Root.CreateSubdirectory("AMD64");
            DirectoryInfo_X86 = DirectoryInfo_Root.CreateSubdirectory("X86");
            DirectoryInfo_Components = DirectoryInfo_Root.CreateSubdirectory("Components");
            DirectoryInfo_Components_AMD64 = DirectoryInfo_Components.CreateSubdirectory("AMD64");
            DirectoryInfo_Components_X86 = DirectoryInfo_Components.CreateSubdirectory("X86");
            DirectoryInfo_Custom = DirectoryInfo_Root.CreateSubdirectory("Custom");
            DirectoryInfo_ADKBasicCaptures = DirectoryInfo_Root.CreateSubdirectory("ADK Basic Captures");
            DirectoryInfo_DiscoveryTool = DirectoryInfo_Root.CreateSubdirectory("Discovery Tool");
            DirectoryInfo_Repository = DirectoryInfo_Root.CreateSubdirectory("Repository");

            // Names the same file that Settings_Initialize stores in PathINI.
            FileInfo_RepositorySettings = new FileInfo(System.IO.Path.Combine(DirectoryInfo_Root.FullName, "Settings.ini"));
            FileInfo_CALVENIXPrep_AMD64 = new FileInfo(System.IO.Path.Combine(DirectoryInfo_AMD64.FullName, "uiuprep.exe"));
            FileInfo_CALVENIXPrep_X86 = new FileInfo(System.IO.Path.Combine(DirectoryInfo_X86.FullName, "uiuprep.exe"));
            FileInfo_CALVENIXPrep_Components_AMD64 = new FileInfo(System.IO.Path.Combine(DirectoryInfo_Components_AMD64.FullName, "uiuprep.exe"));
            FileInfo_CALVENIXPrep_Components_X86 = new FileInfo(System.IO.Path.Combine(DirectoryInfo_Components_X86.FullName, "uiuprep.exe"));

            Version_CALVENIXPrep_AMD64 = CyviNo.IO.File.GetFileVersion(FileInfo_CALVENIXPrep_AMD64.FullName);
            Version_CALVENIXPrep_X86 = CyviNo.IO.File.GetFileVersion(FileInfo_CALVENIXPrep_X86.FullName);
            Version_CALVENIXPrep_Components_AMD64 = CyviNo.IO.File.GetFileVersion(FileInfo_CALVENIXPrep_Components_AMD64.FullName);
            Version_CALVENIXPrep_Components_X86 = CyviNo.IO.File.GetFileVersion(FileInfo_CALVENIXPrep_Components_X86.FullName);

            // Reset before counting, so a second Analyze on the same instance does not add to the
            // first totals.
            Count_RepositoryFiles = 0;
            Size_Repository = 0;

            // Each top-level subfolder is walked inside its own try. An error partway through a
            // folder drops the rest of that folder but keeps what was already counted, and the
            // other folders are still walked.
            foreach (DirectoryInfo dir in DirectoryInfo_Root.EnumerateDirectories()) {
                try {
                    foreach (FileInfo file in dir.EnumerateFiles("*.*", System.IO.SearchOption.AllDirectories)) {
                        Count_RepositoryFiles++;
                        Size_Repository = Size_Repository + file.Length;
                    }
                } catch (Exception) { }
            }

            // Custom is reset and counted again on its own, even though its files are already part
            // of the repository totals above.
            Count_CustomFiles = 0;
            Size_Custom = 0;
            // This walk is not wrapped in a try, so an exception here leaves Analyze before the
            // discovery tool files and databases are read.
            foreach (FileInfo file in DirectoryInfo_Custom.EnumerateFiles("*.*", System.IO.SearchOption.AllDirectories)) {
                Count_CustomFiles++;
                Size_Custom = Size_Custom + file.Length;
            }

            // Databases are read shallowly, with properties only and no drivers, and with no way
            // to cancel.
            Analyze_DiscoveryToolAnalyses();
            Databases_Analyze(false, CancellationToken.None);
        }
        /// <summary>
        /// Writes the totals from the last Analyze, so call Analyze first. Sections nest: the outer
        /// header is closed at the very end, the Settings header is closed after the Platforms and
        /// Updating sections, and an inaccessible repository logs only its label, path and error.
        /// </summary>
        public void LogRepositoryDetails() {
            Log.WriteSectionHeader(Label + " (\"" + Path + "\") Repository Info:");
            Log.Write("Label:\t\t\t" + Label);
            Log.Write("Path:\t\t\t" + Path);
            Log.Write("Accessible:\t\t" + (string.IsNullOrEmpty(AccessError) ? "Yes" : "No (" + AccessError + ")"));
            if (string.IsNullOrEmpty(AccessError)) {
                Log.Write("Domain\\User Account:\t" + (!string.IsNullOrEmpty(DomainUser) ? DomainUser : "None"));
                // Masks the password as one bullet per character, for example "abc" becomes "•••".
                Log.Write("Password:\t\t" + (!string.IsNullOrEmpty(Password) ? new string('•', Password.Length) : "None"));
                Log.Write("Files:\t\t\t" + Count_RepositoryFiles.ToString("N0"));
                Log.Write("Size:\t\t\t" + IO.Utilities.CalculateBytesSuffix(Size_Repository));
                Log.Write("Files (Custom):\t\t" + Count_CustomFiles.ToString("N0"));
                Log.Write("Size (Custom):\t\t" + IO.Utilities.CalculateBytesSuffix(Size_Custom));
                Log.Write();

                Log.WriteSectionHeader("Settings:");
                Log.Write("Last Edit: " + (!string.IsNullOrEmpty(Settings.LastEditUser) ? Settings.LastEditUser : "None"));
                Log.Write();

                Log.WriteSectionHeader("Supported Platforms:");
                Log.Write("Windows 8.1-10 AMD64:\t\t" + Settings.Platforms.WIN810_AMD64.ToString());
                Log.Write("Windows 8.1-10 X86:\t\t" + Settings.Platforms.WIN810_X86.ToString());
                Log.Write("Windows 7 AMD64:\t\t" + Settings.Platforms.WIN7_AMD64.ToString());
                Log.Write("Windows 7 X86:\t\t\t" + Settings.Platforms.WIN7_X86.ToString());
                Log.WriteSectionEnd();

                Log.WriteSectionHeader("Updating:");
                Log.Write("Release Channel:\t\t" + Settings.Updates.ReleaseChannel.ToString());
                Log.Write("Components:\t\t\t" + Settings.Updates.Components.ToString());
                Log.Write("Database:\t\t\t" + Settings.Updates.Database.ToString());
                Log.Write("CRC Validation:\t\t\t" + Settings.Updates.CRCValidation.ToString());
                Log.WriteSectionEnd();

                Log.WriteSectionEnd();
            }
            Log.WriteSectionEnd();
        }
        /// <summary>
        /// Runs four checks in order: the path is set, the network connection or drive type is
        /// usable, the folder exists and a file can be written. The first failure stores its reason
        /// in AccessError, restores the log indent and returns without closing the section; only
        /// full success closes it with a message.
        /// </summary>
        public void CheckAccessibility() {
            Log.WriteSectionHeader("Connecting to Repository:");
            if (string.IsNullOrEmpty(Path)) {
                string accessError = "The provided Repository path is NULL or empty.";
                AccessError = accessError;
                Log.Write(TextLog2.LogLevels.ERROR, accessError);
                Log.RestoreIndent();
                return;
            }
            Log.Write("Path: " + Path);
            Log.Write();

            // check for read/write permssion
            if (Path.StartsWith(@"\")) {
                try {
                    new NetworkConnection(Path, DomainUser, Password);
                    Log.Write("Network connection to Repository established with network credentials successfully.");
                } catch (Win32Exception win32Exception) {
                    string accessError = "Error connecting to Repository: " + win32Exception.Message + " (" + win32Exception.NativeErrorCode.ToString() + ")";
                    AccessError = win32Exception.Message + " (" + win32Exception.NativeErrorCode.ToString() + ")";
                    Log.Write(TextLog2.LogLevels.ERROR, accessError);
                    Log.Write();
                    Log.RestoreIndent();
                    return;
                }
            } else {
                // For a non-network path, a failure to build the DriveInfo is recorded with the
                // exception message alone, without the "Error connecting" prefix used in the log.
                DriveInfo selectedDrive = null;
                try {
                    selectedDrive = new DriveInfo(Path);
                } catch (Exception ex) {
                    string accessError = "Error connecting to Repository: " + ex.Message;
                    AccessError = ex.Message;
                    Log.Write(TextLog2.LogLevels.ERROR, accessError);
                    Log.Write();
                    Log.RestoreIndent();
                    return;
                }
                // Only fixed, network and removable drives are accepted. A CD-ROM, RAM disk,
                // unknown type or a path with no root directory fails with a warning rather than
                // an error.
                if (selectedDrive.DriveType != DriveType.Fixed && selectedDrive.DriveType != DriveType.Network && selectedDrive.DriveType != DriveType.Removable) {
                    string accessError = "The selected drive type is not supported: " + selectedDrive.DriveType.ToString();
                    this.AccessError = accessError;
                    Log?.Write(TextLog2.LogLevels.WARNING, accessError);
                    Log?.Write();
                    Log?.RestoreIndent();
                    return;
                }
            }

            // Existence is checked only after the connection or drive check, so a share that
            // cannot be reached reports the connection error instead.
            if (!System.IO.Directory.Exists(Path)) {
                string accessError = "The provided path does not exist.";
                AccessError = accessError;
                Log.Write(TextLog2.LogLevels.ERROR, accessError);
                Log.RestoreIndent();
                return;
            }
            try {
                // Proves write access by creating a randomly named file with a one-byte buffer and
                // DeleteOnClose, so closing the stream removes the file again and the probe leaves
                // nothing behind.
                var fileStream = System.IO.File.Create(System.IO.Path.Combine(Path, System.IO.Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose);
                fileStream.Close();
                Log.Write("Verified Read/Write permissions.");
            } catch (Exception exception) {
                string accessError = "Error verifying write permission to Repository: " + Path + ". Please ensure write permissions are granted.";
                AccessError = accessError;
                Log.Write(TextLog2.LogLevels.ERROR, string.Format("Error verifying Read/Write permission to the Repository: {0}", exception.Message));
                Log.Write();
                Log.RestoreIndent();
                return;
            }

            // Cleared on success so that an error from an earlier check on the same instance does
            // not linger.
            AccessError = null;
            Log.Write("Path:\t\t" + Path);
            Log.Write("Domain\\User:\t" + DomainUser);
            Log.Write("Password:\t" + (!string.IsNullOrEmpty(Password) ? new string('•', Password.Length) : "None"));
            Log.WriteSectionEnd("Connected successfully.");
            return;
        }
        /// <summary>
        /// Rebuilds the discovery tool results from scratch, reading *.uiudt files at the top level
        /// of the Discovery Tool folder only. It needs Analyze to have set that folder.
        /// </summary>
        public void Analyze_DiscoveryToolAnalyses() {
            DiscoveryTool.Count_Devices = 0;
            DiscoveryTool.UniqueDevices.Clear();
            DiscoveryTool.Analyses.Clear();
            List<FileInfo> discoveryToolFiles = DirectoryInfo_DiscoveryTool.GetFiles("*.uiudt", SearchOption.TopDirectoryOnly).ToList();
            foreach (FileInfo file in discoveryToolFiles) {
                DiscoveryToolAnalysis discoveryToolAnalysis = new DiscoveryToolAnalysis();

                // The file name is split on " - ". For example, "HP - EliteBook 840 - 2021.uiudt"
                // gives manufacturer "HP", model "ELITEBOOK 840" and date "2021". ".uiudt" is
                // stripped from whichever field ends the name.
                string[] split = file.Name.Split(new string[] { " - " }, StringSplitOptions.None);
                if (split.Length == 3) {
                    discoveryToolAnalysis = new DiscoveryToolAnalysis() {
                        Manufacturer = split[0],
                        Model = split[1],
                        Date = split[2]
                    };
                } else if (split.Length == 2) {
                    discoveryToolAnalysis = new DiscoveryToolAnalysis() {
                        Manufacturer = split[0],
                        Model = split[1]
                    };
                } else {
                    // A name with no " - " ends up here whole, for example "Lenovo.uiudt" gives
                    // manufacturer "LENOVO". A name with four or more parts also lands here and
                    // keeps only its first part.
                    discoveryToolAnalysis = new DiscoveryToolAnalysis() {
                        Manufacturer = split[0]
                    };
                }

                // The extension text is removed before upper-casing, so only a lowercase ".uiudt"
                // is stripped.
                discoveryToolAnalysis.Manufacturer = discoveryToolAnalysis.Manufacturer.Replace(".uiudt", "").ToUpper().Trim();
                discoveryToolAnalysis.Model = discoveryToolAnalysis.Model.Replace(".uiudt", "").ToUpper().Trim();
                discoveryToolAnalysis.Date = discoveryToolAnalysis.Date.Replace(".uiudt", "").ToUpper().Trim();
                // The file is scanned as plain text line by line, not parsed as XML, so a
                // HardwareIDs element must sit on a single line to be read.
                using (StreamReader sr = new StreamReader(file.FullName)) {
                    while (!sr.EndOfStream) {
                        string line = sr.ReadLine();
                        // Each line holding a HardwareIDs tag becomes one ID once its tags and
                        // tabs are removed. Removing "amp;" turns "&amp;" back into "&".
                        if (line.Contains("<HardwareIDs>")) {
                            line = line.Replace("<HardwareIDs>", "").Replace("</HardwareIDs>", "").Replace("\t", "").Replace("amp;", "");
                            discoveryToolAnalysis.HardwareIDs.Add(line);
                            // Count_Devices counts every HardwareIDs line in every file, so the
                            // same ID appearing in two analyses is counted twice.
                            DiscoveryTool.Count_Devices++;
                            DiscoveryTool.UniqueDevices.Add(line);
                        }
                    }
                }
                DiscoveryTool.Analyses.Add(discoveryToolAnalysis);
            }
            // Equals the number of files found, since each file adds exactly one analysis.
            DiscoveryTool.Count_Analyses = discoveryToolFiles.Count;
        }
        /// <summary>
        /// Rebuilds Databases from the top-level .udb files in the Repository folder. With deep
        /// set, it also loads each database's drivers, hardware IDs, support files, platforms and
        /// triggers. Canceling the token stops the parallel loop with an OperationCanceledException
        /// and leaves Databases holding only the entries finished so far.
        /// </summary>
        public void Databases_Analyze(bool deep, CancellationToken cancellationToken) {
            if (!string.IsNullOrEmpty(AccessError)) {
                return;
            }
            ReportProgress(0, 0, false, "Analyzing Databases...");
            Databases.Clear();
            List<FileInfo> udbs = DirectoryInfo_Repository.GetFiles("*.udb", SearchOption.TopDirectoryOnly).ToList();
            // exe.udb is dropped by name, in any letter case, before counting, so it is neither
            // analyzed nor included in the progress total.
            udbs.RemoveAll(b => b.Name.Equals("exe.udb", StringComparison.CurrentCultureIgnoreCase));
            // Shared by all workers and only incremented inside the lock below.
            int count = 0;
            // A degree of -1 places no limit on parallel workers, and 1 runs the files one at a
            // time, as chosen by the RepositoryManager Multithreaded flag.
            System.Threading.Tasks.Parallel.ForEach(udbs, new ParallelOptions() { MaxDegreeOfParallelism = RepositoryManager.Multithreaded ? -1 : 1, CancellationToken = cancellationToken }, udb => {

                // Combine Database Properties
                Database database = new Database();
                // Version stays "UNKNOWN" whenever opening or reading the database fails before
                // the properties are combined.
                database.FileInfo = new FileInfo(udb.FullName);
                database.Version = "UNKNOWN";
                try {
                    // Opens the file as an encrypted SQL Server Compact database. Any failure from
                    // here on skips to the warning below, but the database is still added with
                    // whatever it had read up to that point.
                    using (SqlCeConnection sqlCeConnection = new SqlCeConnection("Data Source='" + database.FileInfo.FullName + "'; Password='<DATABASE_PASSWORD>'; Encrypt = TRUE")) {
                        sqlCeConnection.Open();
                        // Combine database properties from UDBProperties
                        using (SqlCeCommand sqlCeCommand = sqlCeConnection.CreateCommand()) {
                            sqlCeCommand.CommandType = System.Data.CommandType.Text;
                            // Each property is one UdbProperties row. ExecuteScalar returns null
                            // when no row matches, so a missing property becomes null rather than
                            // failing the database.
                            sqlCeCommand.CommandText = "SELECT Value FROM UdbProperties WHERE Name ='TrialOrLive'";
                            object result = sqlCeCommand.ExecuteScalar();
                            database.Type = result != null ? result.ToString() : null;

                            sqlCeCommand.CommandText = "SELECT Value FROM UdbProperties WHERE Name ='DbFeatureLevel'";
                            result = sqlCeCommand.ExecuteScalar();
                            database.FeatureLevel = result != null ? result.ToString() : null;

                            sqlCeCommand.CommandText = "SELECT Value FROM UdbProperties WHERE Name ='DbVersionId'";
                            result = sqlCeCommand.ExecuteScalar();
                            database.VersionID = result != null ? result.ToString() : null;

                            sqlCeCommand.CommandText = "SELECT Value FROM UdbProperties WHERE Name ='DbVersionMajor'";
                            result = sqlCeCommand.ExecuteScalar();
                            database.VersionMajor = result != null ? result.ToString() : null;

                            sqlCeCommand.CommandText = "SELECT Value FROM UdbProperties WHERE Name ='DbVersionMinor'";
                            result = sqlCeCommand.ExecuteScalar();
                            database.VersionMinor = result != null ? result.ToString() : null;

                            sqlCeCommand.CommandText = "SELECT Value FROM UdbProperties WHERE Name ='DbVersionReleaseLabel'";
                            result = sqlCeCommand.ExecuteScalar();
                            database.ReleaseLabel = result != null ? result.ToString().ToUpper() : null;
                        }
                        // Joins the major and minor parts, so "5" and "12" give "5.12", and a
                        // missing part leaves its side empty, as in "5.".
                        database.Version = database.VersionMajor + "." + database.VersionMinor;

                        // Check licensed status of database against Repository Manager's currently loaded license
                        try {
                            // Licensed is set only for labels beginning "DB-": the eight
                            // characters after the prefix are parsed as yy-MM-dd, and the database
                            // is licensed when the key expires later than that date. A null label,
                            // a label that does not parse or a license key error is swallowed, and
                            // Licensed keeps its default.
                            LicenseKey blk = new LicenseKey(RepositoryManager.BbRegistry.LicenseKey);
                            if (database.ReleaseLabel.StartsWith("DB-", StringComparison.CurrentCultureIgnoreCase)) {
                                DateTime databaseReleaseDate = DateTime.ParseExact(database.ReleaseLabel.Substring(3, 8), "yy-MM-dd", null);
                                if (blk.ExpirationDate > databaseReleaseDate) {
                                    database.Licensed = true;
                                }
                            }
                        } catch (Exception) {
                            // ReleaseLabel does not correspond to a dated release or is a custom build.
                        }

                        // A shallow run stops here, so its databases have properties but no
                        // drivers.
                        if (deep) {
                            // Add Drivers to Database
                            using (SqlCeCommand sqlCeCommand = sqlCeConnection.CreateCommand()) {
                                sqlCeCommand.CommandType = System.Data.CommandType.Text;
                                sqlCeCommand.CommandText = "SELECT * FROM Drivers";
                                using (SqlCeDataReader sqlCeDataReader = sqlCeCommand.ExecuteReader()) {
                                    while (sqlCeDataReader.Read()) {
                                        string id = sqlCeDataReader.GetValue(0).ToString();
                                        string deviceClass = sqlCeDataReader.GetValue(1).ToString();
                                        // Column 0 is the driver ID and column 1 its device class.
                                        // TryAdd keeps the first row for a repeated ID and ignores
                                        // later ones.
                                        database.Drivers.TryAdd(id, new Driver() { Class = deviceClass });
                                    }
                                }
                            }

                            // Add Hardware IDs to Driver
                            foreach (KeyValuePair<string, Driver> driver in database.Drivers) {
                                using (SqlCeCommand sqlCeCommand = sqlCeConnection.CreateCommand()) {
                                    sqlCeCommand.CommandType = System.Data.CommandType.Text;
                                    sqlCeCommand.CommandText = "SELECT HwPnpId FROM DriverHardware INNER JOIN Hardware ON Hardware.ID = DriverHardware.HardwareId WHERE DriverId = @driverId";
                                    sqlCeCommand.Parameters.AddWithValue("@driverId", driver.Key);
                                    using (SqlCeDataReader sqlCeDataReader = sqlCeCommand.ExecuteReader()) {
                                        while (sqlCeDataReader.Read()) {
                                            // Hardware IDs are upper-cased so they can be compared
                                            // with the upper-cased IDs read from the discovery
                                            // tool files.
                                            string hardwareID = sqlCeDataReader.GetValue(0).ToString().ToUpper();
                                            driver.Value.HardwareIDs.Add(hardwareID);
                                        }
                                    }
                                }
                                // Add Support Files to Driver
                                using (SqlCeCommand sqlCeCommand = sqlCeConnection.CreateCommand()) {
                                    sqlCeCommand.CommandType = System.Data.CommandType.Text;
                                    sqlCeCommand.CommandText = "SELECT DISTINCT PathFromRepositoryRoot, CompressedCrc FROM DriverSupportFiles INNER JOIN SupportFiles ON DriverSupportFiles.SupportFileId = SupportFiles.ID WHERE DriverId = @driverId";
                                    sqlCeCommand.Parameters.AddWithValue("@driverId", driver.Key);
                                    using (SqlCeDataReader sqlCeDataReader = sqlCeCommand.ExecuteReader()) {
                                        while (sqlCeDataReader.Read()) {
                                            string pathFromRepository = sqlCeDataReader.GetValue(0).ToString();
                                            // DISTINCT removes repeated pairs of path and CRC that
                                            // come from the join, before they are added to the
                                            // driver.
                                            long compressedCrc = (long)sqlCeDataReader.GetValue(1);
                                            driver.Value.SupportFiles.Add(pathFromRepository, compressedCrc);
                                        }
                                    }
                                }
                                // Add Operating System Details to Driver
                                using (SqlCeCommand sqlCeCommand = sqlCeConnection.CreateCommand()) {
                                    sqlCeCommand.CommandType = System.Data.CommandType.Text;
                                    sqlCeCommand.CommandText = "SELECT OsId, IsSigned FROM DriverOperatingSystems WHERE DriverId = @driverId";
                                    sqlCeCommand.Parameters.AddWithValue("@driverId", driver.Key);
                                    using (SqlCeDataReader sqlCeDataReader = sqlCeCommand.ExecuteReader()) {
                                        while (sqlCeDataReader.Read()) {
                                            // The OS ID column is read as an int and cast to the
                                            // platform enum.
                                            UDB_OS_Platforms operatingSystem = (UDB_OS_Platforms)(int)sqlCeDataReader.GetValue(0);
                                            bool isSigned = (bool)sqlCeDataReader.GetValue(1);
                                            driver.Value.Platforms.Add(operatingSystem, new Platform() { Signed = isSigned});
                                        }
                                    }
                                }
                                using (SqlCeCommand sqlCeCommand = sqlCeConnection.CreateCommand()) {
                                    sqlCeCommand.CommandType = System.Data.CommandType.Text;
                                    sqlCeCommand.CommandText = "SELECT OsId, TriggerPattern FROM DriverOperatingSystemTriggers WHERE DriverId = @driverId";
                                    sqlCeCommand.Parameters.AddWithValue("@driverId", driver.Key);
                                    using (SqlCeDataReader sqlCeDataReader = sqlCeCommand.ExecuteReader()) {
                                        while (sqlCeDataReader.Read()) {
                                            UDB_OS_Platforms operatingSystem = (UDB_OS_Platforms)(int)sqlCeDataReader.GetValue(0);
                                            string trigger = sqlCeDataReader.GetValue(1).ToString().ToUpper();
                                            // A trigger whose OS has no matching
                                            // DriverOperatingSystems row for this driver is
                                            // dropped.
                                            if (driver.Value.Platforms.ContainsKey(operatingSystem)) {
                                                driver.Value.Platforms[operatingSystem].Triggers.Add(trigger);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                } catch (Exception exception) {
                    // The warning is indented by one step and the indent is then undone, so it
                    // nests under the surrounding log section without shifting later lines.
                    Log?.IncreaseIndent();
                    Log?.Write(CyviNo.Log.TextLog2.LogLevels.WARNING, database.FileInfo.Name.ToUpper() + ": This database is not valid. (" + exception.Message + ")");
                    Log?.DecreaseIndent();
                }
                // The lock serializes the Add, the count increment and the progress report, so
                // counts are reported in order: with five files, the third to finish reports "3 /
                // 5", whichever file that is.
                lock (Databases) {
                    Databases.Add(database);
                    ReportProgress(++count, udbs.Count, false, string.Format("Analyzing Databases: {0} / {1}", count, udbs.Count));
                }
                return;
            });
        }
        /// <summary>
        /// Deletes the file only when the database was actually in the collection, so an unknown
        /// entry leaves the disk untouched.
        /// </summary>
        public void Databases_Remove(Database database) {
            if (Databases.Remove(database)) {
                database.FileInfo.Delete();
            }
        }
        /// <summary>
        /// Keeps the first three entries in whatever order the collection holds them. It removes
        /// and deletes the entry at index 3 until fewer than four remain, so a collection of six
        /// loses its fourth, fifth and sixth databases.
        /// </summary>
        public void Databases_Cleanup() {
            while (Databases.Count >= 4) {
                var database = Databases[3];
                if (Databases.Remove(database)) {
                    database.FileInfo.Delete();
                }
            }
        }
        /// <summary>
        /// Requires DirectoryInfo_Root to be set. Each line is matched by substring rather than
        /// parsed as key and value: a line containing a key sets that setting, and a flag is true
        /// when the line contains "TRUE" anywhere. When the file is missing, the settings keep
        /// their defaults and no file is written until the first change.
        /// </summary>
        public void Settings_Initialize() {
            PathINI = System.IO.Path.Combine(DirectoryInfo_Root.FullName, "Settings.ini");
            Settings.PropertyChanged -= Settings_PropertyChanged;
            if (System.IO.File.Exists(PathINI)) {
                using (StreamReader sr = new StreamReader(PathINI)) {
                    while (!sr.EndOfStream) {
                        string line = sr.ReadLine();
                        if (line.Contains("LASTEDIT")) {
                            // "LASTEDIT=DOMAIN\USER,time" becomes "DOMAIN\USER @ time", the same
                            // form the change handler builds.
                            string[] editSplit = line.Replace("LASTEDIT=", "").Split(',');
                            Settings.LastEditUser = editSplit[0] + " @ " + editSplit[1];
                        }
                        if (line.Contains("WIN810AMD64")) {
                            Settings.Platforms.WIN810_AMD64 = line.Contains("TRUE");
                        }
                        if (line.Contains("WIN810X86")) {
                            Settings.Platforms.WIN810_X86 = line.Contains("TRUE");
                        }
                        if (line.Contains("WIN7AMD64")) {
                            Settings.Platforms.WIN7_AMD64 = line.Contains("TRUE");
                        }
                        if (line.Contains("WIN7X86")) {
                            Settings.Platforms.WIN7_X86 = line.Contains("TRUE");
                        }
                        if (line.Contains("RELEASECHANNEL")) {
                            // Any RELEASECHANNEL value other than one containing "STABLE" becomes
                            // Beta.
                            Settings.Updates.ReleaseChannel = line.Contains("STABLE") ? ReleaseChannels.Stable : ReleaseChannels.Beta;
                        }
                        if (line.Contains("COMPONENTS")) {
                            Settings.Updates.Components = line.Contains("TRUE");
                        }
                        if (line.Contains("DATABASE")) {
                            Settings.Updates.Database = line.Contains("TRUE");
                        }
                        if (line.Contains("DISCOVERYTOOL")) {
                            Settings.Updates.DiscoveryTool = line.Contains("TRUE");
                        }
                        if (line.Contains("CRCVALIDATION")) {
                            Settings.Updates.CRCValidation = line.Contains("TRUE");
                        }
                    }
                }
            }

            // The handler is detached while the file is read and attached again after, so reading
            // never triggers a rewrite and a second Analyze does not attach it twice.
            Settings.PropertyChanged += Settings_PropertyChanged;
            return;
        }

        /// <summary>
        /// Any change to a setting stamps the current Windows user and local time, then rewrites
        /// the whole Settings.ini file. The write runs on a pool thread, so this handler returns
        /// before the file is written, and the writes take turns. The file layout must stay in
        /// step with the keys that Settings_Initialize looks for.
        /// </summary>
        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // The Windows account name, upper-cased, as in "DOMAIN\USER".
            string user = WindowsIdentity.GetCurrent().Name.ToUpper();
            string datetime = DateTime.Now.ToString();
            Settings.LastEditUser = user + " @ " + datetime;
            // The settings are read when the task runs, not when the event fires, so each write
            // reflects the values current at that moment.
            Task.Run(() => {
                // Serializes the rewrites so two quick changes cannot open the file for writing at
                // the same time.
                lock (settingsFileLock)
                using (StreamWriter sw = new StreamWriter(PathINI, false)) {
                    sw.WriteLine("[Repository Settings]");
                    sw.WriteLine("LASTEDIT=" + user + "," + datetime);

                    sw.WriteLine();
                    sw.WriteLine("[Supported Platforms]");
                    // Upper-cased bool text gives TRUE or FALSE, and the release channel gives its
                    // upper-cased enum name, which are the strings Settings_Initialize looks for
                    // when reading.
                    sw.WriteLine("WIN810AMD64=" + Settings.Platforms.WIN810_AMD64.ToString().ToUpper());
                    sw.WriteLine("WIN810X86=" + Settings.Platforms.WIN810_X86.ToString().ToUpper());
                    sw.WriteLine("WIN7AMD64=" + Settings.Platforms.WIN7_AMD64.ToString().ToUpper());
                    sw.WriteLine("WIN7X86=" + Settings.Platforms.WIN7_X86.ToString().ToUpper());

                    sw.WriteLine();
                    sw.WriteLine("[Updating]");
                    sw.WriteLine("RELEASECHANNEL=" + Settings.Updates.ReleaseChannel.ToString().ToUpper());
                    sw.WriteLine("COMPONENTS=" + Settings.Updates.Components.ToString().ToUpper());
                    sw.WriteLine("DATABASE=" + Settings.Updates.Database.ToString().ToUpper());
                    sw.WriteLine("DISCOVERYTOOL=" + Settings.Updates.DiscoveryTool.ToString().ToUpper());
                    sw.WriteLine("CRCVALIDATION=" + Settings.Updates.CRCValidation.ToString().ToUpper());
                }
                return;
            });
        }

        /// <summary>
        /// Shows the repository by its path wherever it is turned into text, such as in a list. The
        /// result is null until Path is set.
        /// </summary>
        public override string ToString() {
            return Path;
        }
        #endregion
    }
}
