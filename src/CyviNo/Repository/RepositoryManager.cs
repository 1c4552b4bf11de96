using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyviNo.Azure;
using CyviNo.Dat;
using CyviNo.Delegates;
using CyviNo.Enumerations;
using CyviNo.Interfaces;
using CyviNo.IO;
using CyviNo.Log;
using CyviNo.Network;
using Microsoft.WindowsAzure.Storage.Blob;

namespace CyviNo.Repository
{
    public class RepositoryManager : ICancellable, IBusy, IReportProgress
    {
        #region Fields
        private static int PROGRESS_TIME = 250; // 250ms = 4fps, no use updating the ProgressChanged event more than 4 times per second - that's just overkill and, potentially, a major bottleneck
        private static int PROGRESS_DELAY = 4000;
        private CancellationToken cancellationToken;
        #endregion

        #region Events
        public event ProgressReportDelegate ProgressChanged;
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets whether to use multi-threading.
        /// </summary>
        public bool Multithreaded { get; set; }
        /// <summary>
        /// Gets or sets the release channel to retrieve CALVENIX application updates and Drivers for.
        /// </summary>
        public ReleaseChannels ReleaseChannel { get; set; }
        /// <summary>
        /// Gets the release channel as a string representation.
        /// </summary>
        public string ReleaseChannelString
        {
            get
            {
                return Enumerations.Utilities.GetDescription(ReleaseChannel);
            }
        }
        /// <summary>
        /// Gets or sets a TextLog object to which all application events are sent.
        /// Set this object after instantiation to enable logging.
        /// </summary>
        public TextLog2 Log { get; set; }
        /// <summary>
        /// Gets an instance of the UIUpdate Blob Manager.
        /// </summary>
        private CALVENIXBlobManager UIUBM { get; set; }
        /// <summary>
        /// Gets whether a CALVENIX Repository network/local drive is currently connected.
        /// </summary>
        public bool Connected { get; private set; }
        /// <summary>
        /// Gets the CALVENIX Repository DirectoryInfo.
        /// </summary>
        public DirectoryInfo Package_DirectoryInfo { get; private set; }
        /// <summary>
        /// Gets the Repository folder DirectoryInfo.
        /// </summary>
        public DirectoryInfo Repository_DirectoryInfo { get { return Package_DirectoryInfo?.CreateSubdirectory("repository"); } }
        /// <summary>
        /// Gets the Components folder DirectoryInfo.
        /// </summary>
        public DirectoryInfo Components_DirectoryInfo { get { return Package_DirectoryInfo?.CreateSubdirectory("components"); } }
        /// <summary>
        /// Gets the WinPE x86 componets folder DirectoryInfo.
        /// </summary>
        public DirectoryInfo Components_X86_DirectoryInfo { get { return Components_DirectoryInfo?.CreateSubdirectory("x86"); } }
        /// <summary>
        /// Gets the WinPE amd64 componets folder DirectoryInfo.
        /// </summary>
        public DirectoryInfo Components_AMD64_DirectoryInfo { get { return Components_DirectoryInfo?.CreateSubdirectory("amd64"); } }
        /// <summary>
        /// Gets the x86 CALVENIX application folder DirectoryInfo.
        /// </summary>
        public DirectoryInfo X86_DirectoryInfo { get { return Package_DirectoryInfo?.CreateSubdirectory("x86"); } }
        /// <summary>
        /// Gets the amd64 CALVENIX application folder DirectoryInfo.
        /// </summary>
        public DirectoryInfo AMD64_DirectoryInfo { get { return Package_DirectoryInfo?.CreateSubdirectory("amd64"); } }
        /// <summary>
        /// Gets a List<DriverUdb> object with Repository's available UDBs.
        /// </summary>
        public List<DriverUdb> UDBs { get; private set; }
        /// <summary>
        /// Gets the latest UDB available to the Repository.
        /// </summary>
        public DriverUdb UDBs_GetNewest
        {
            get
            {
                if (UDBs == null)
                { return null; }
                else
                {
                    // The scan starts from the first entry and compares only Major and Minor. When
                    // two versions are equal, the later one in the list wins because of the >=. If
                    // the list is empty, FirstOrDefault returns null and the loop body never runs,
                    // so null is returned. Example: for 3.1, 3.4 and 2.9 the result is 3.4.
                    DriverUdb newest = UDBs.FirstOrDefault();
                    foreach (DriverUdb udb in UDBs)
                    {
                        if (udb.Version.Major > newest.Version.Major)
                        {
                            newest = udb;
                        }
                        else if (udb.Version.Major == newest.Version.Major && udb.Version.Minor >= newest.Version.Minor)
                        {
                            newest = udb;
                        }
                    }
                    return newest;
                }
            }
        }
        /// <summary>
        /// Gets/Sets the currently selected UDB in the UI.
        /// </summary>
        public DriverUdb UDB_Selected { get; set; }
        /// <summary>
        /// Gets the current progress stopwatch.
        /// </summary>
        public Stopwatch ProgressStopwatch { get; private set; }
        /// <summary>
        /// Gets the repository manager that every Repository shares.
        /// </summary>
        public static RepositoryManager Instance { get; } = new RepositoryManager();
        /// <summary>
        /// Gets the product's registry values: the licence key and the repository path.
        /// </summary>
        public BbRegistry BbRegistry { get; } = new BbRegistry();
        #endregion

        #region Constructors
        public RepositoryManager()
        {
            Log = new TextLog2();
            UIUBM = new CALVENIXBlobManager();
            ProgressStopwatch = new Stopwatch();
        }
        /// <summary>
        /// The finalizer releases UDB connections and file locks if the manager is collected
        /// without an explicit close. It runs on the finalizer thread and can log through Log.
        /// </summary>
        ~RepositoryManager()
        {
            UDBs_Close();
        }
        #endregion

        #region Interface Properties
        public bool IsBusy { get; private set; }
        public CancellationToken CancellationToken
        {
            get
            {
                return this.cancellationToken;
            }
            set
            {
                this.cancellationToken = value;
                // The token is also passed to the blob manager, so downloads stop on the same
                // cancellation as the local loops. Setting the token before construction completes
                // is harmless because of the null check.
                if (UIUBM != null) { UIUBM.CancellationToken = value; }
            }
        }
        #endregion

        #region Interface Methods
        public void ReportProgress(long currentStep, long totalSteps, bool indeterminate, string message)
        {
            ProgressChanged?.Invoke(currentStep, totalSteps, indeterminate, message);
        }
        #endregion

        #region Event Methods
        private void UIUBM_LogEvent(string message)
        {
            Log?.LogBuffer?.Add(message);
        }
        private void UIUBM_UDBDownloadProgressChanged(long currentStep, long totalSteps, bool indeterminate, string message)
        {
            // Reports are limited to about one every PROGRESS_TIME ms, as noted on the field. A
            // currentStep of 100 always passes, so the final 100% is never dropped. This relies on
            // the blob manager reporting percentages from 0 to 100, which is why the total is
            // fixed at 100.
            if (ProgressStopwatch.ElapsedMilliseconds >= PROGRESS_TIME || currentStep == 100)
            {
                ReportProgress(currentStep, 100, false, ReleaseChannel == ReleaseChannels.Stable ? string.Format("Downloading driver database update: {0}", message) : string.Format("Downloading driver database ({0}) update: {1}", ReleaseChannelString, message));
                // The stopwatch is restarted on every report so the next one waits a full
                // interval. This stopwatch is shared by all four download handlers.
                ProgressStopwatch.Restart();
            }
        }
        private void UIUBM_CALVENIXPrepX86DownloadProgressChanged(long currentStep, long totalSteps, bool indeterminate, string message)
        {
            if (ProgressStopwatch.ElapsedMilliseconds >= PROGRESS_TIME || currentStep == 100)
            {
                ReportProgress(currentStep, 100, false, ReleaseChannel == ReleaseChannels.Stable ? string.Format("Downloading CALVENIXPrep (x86) update: {0}", message) : string.Format("Downloading CALVENIXPrep (x86 - {0}) update: {1}", ReleaseChannelString, message));
                ProgressStopwatch.Restart();
            }
        }
        private void UIUBM_CALVENIXPrepAMD64DownloadProgressChanged(long currentStep, long totalSteps, bool indeterminate, string message)
        {
            if (ProgressStopwatch.ElapsedMilliseconds >= PROGRESS_TIME || currentStep == 100)
            {
                ReportProgress(currentStep, 100, false, ReleaseChannel == ReleaseChannels.Stable ? string.Format("Downloading CALVENIXPrep (amd64) update: {0}", message) : string.Format("Downloading CALVENIXPrep (amd64 - {0}) update: {1}", ReleaseChannelString, message));
                ProgressStopwatch.Restart();
            }
        }
        private void UIUBM_DriverFilesDownloadProgressChanged(long currentStep, long totalSteps, bool indeterminate, string message)
        {
            if (ProgressStopwatch.ElapsedMilliseconds >= PROGRESS_TIME || currentStep == 100)
            {
                ReportProgress(currentStep, 100, false, "Downloading driver files: " + message);
                ProgressStopwatch.Restart();
            }
        }
        #endregion

        #region Public CALVENIX Repository Methods
        /// <summary>
        /// Connects to the CALVENIX Repository.
        /// </summary>
        /// <param name="path">The path of the CALVENIX Repository (local or networked).</param>
        /// <param name="userName">AD User credential is Path is Networked.</param>
        /// <param name="password">AD Password credential is Path is Networked.</param>
        public void Connect(string path, string userName, string password)
        {
            Log.StoreIndent();

            Log.Write("Connecting to Repository:");
            Log.IncreaseIndent(); Log.Write();

            // Connected is cleared first so that a failed attempt leaves the manager reporting not
            // connected, even if it was connected before.
            Connected = false;
            if (string.IsNullOrEmpty(path))
            {
                string exceptionMsg = "The provided Repository path is NULL or empty.";
                Log.Write(TextLog2.LogLevels.ERROR, exceptionMsg);
                Log.RestoreIndent(); throw new Exception(exceptionMsg);
            }

            Log.Write(string.Format("Package Path: \"{0}\"", path)); Log.Write();


            // Establish UNC Connection with Credentials if the provided path is Networked shared folder
            if (path.StartsWith(@"\"))
            {
                try
                {
                    new NetworkConnection(path, userName, password);
                    Log.Write("Network connection to Repository established with Network Credentials successfully.");
                } catch(Win32Exception ex)
                {
                    string exceptionMsg = "Error connecting to Repository: " + ex.Message + " (" + ex.NativeErrorCode.ToString() + ")";
                    Log.Write(TextLog2.LogLevels.ERROR, exceptionMsg); Log.Write();
                    Log.RestoreIndent(); throw new Exception(exceptionMsg, ex);
                }
            }
            else
            {
                // System.IO.DriveInfo class handles rooted paths better, including mapped network drives
                DriveInfo driveInfo = null;
                try
                {
                    driveInfo = new DriveInfo(path);
                } catch(Exception ex)
                {
                    string exceptionMsg = "Error connecting to Repository: " + ex.Message;
                    Log.Write(TextLog2.LogLevels.ERROR, exceptionMsg); Log.Write();
                    Log.RestoreIndent(); throw new Exception(exceptionMsg, ex);
                }
                // Only fixed, network and removable drives are accepted. Optical discs, RAM disks
                // and unknown drive types are rejected before the existence check.
                if(driveInfo.DriveType != DriveType.Fixed && driveInfo.DriveType != DriveType.Network && driveInfo.DriveType != DriveType.Removable)
                {
                    string exceptionMsg = "The selected drive type is not supported: " + driveInfo.DriveType.ToString();
                    Log?.Write(TextLog2.LogLevels.WARNING, exceptionMsg);
                    Log?.Write();
                    Log?.RestoreIndent();
                    throw new Exception(exceptionMsg);
                }
            }
            
            // Ensure the provided Repository path exists
            if (!System.IO.Directory.Exists(path))
            {
                string exceptionMsg = "The provided Package Path does not exist.";
                Log.Write(TextLog2.LogLevels.ERROR, exceptionMsg); Log.RestoreIndent();
                throw new Exception(exceptionMsg);
            }

            // Ensure Read/Write on provided Package Path
            try
            {
                // A randomly named one-byte file is created and then deleted on close, to prove
                // the share allows writes. The random name avoids clashing with existing files. A
                // failure here stops the connection, because every later operation writes into the
                // repository.
                using (FileStream fs = System.IO.File.Create(Path.Combine(path, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { }
                Log.Write("Verified Read/Write permissions.");
            }
            catch (Exception ex)
            {
                string exceptionMsg = "Error verifying write permission to Repository: " + path + ". Please ensure write permissions are granted.";
                ReportProgress(0, 0, false, string.Format("Error verifying write permission to Repository: {0}. Please ensure write permissions are granted.", path));
                Log.Write(TextLog2.LogLevels.ERROR, string.Format("Error verifying Read/Write permission to the Repository: {0}", ex.Message));
                Log.Write();
                Log.RestoreIndent();
                throw new Exception(exceptionMsg, ex);
            }

            // Write optional connection information
            Log.Write("Path:\t\t" + path);
            Log.Write("Domain\\User:\t" + userName);
            // The password is only ever logged as a mask, and an empty password logs as blank, so
            // the log shows whether one was supplied without revealing it.
            Log.Write("Password:\t" + (string.IsNullOrEmpty(password) ? string.Empty : "********"));
            Log.Write();

            // Set new base path
            Package_DirectoryInfo = new DirectoryInfo(path);

            // Finish
            Log.Write("Connected successfully."); Log.Write();
            Log.RestoreIndent();
            Connected = true;
        }

        /// <summary>
        /// Contacts CALVENIX Cloud endpoint to check for new CALVENIXPrep updates and downloads new if they exist.
        /// </summary>
        public async Task<bool> CALVENIXPrep_CheckForUpdates()
        {
            Log.StoreIndent();
            Log.Write("Checking for CALVENIXPrep Updates:");
            Log.IncreaseIndent(); Log.Write();

            // This check assumes Connect has already succeeded. If Package_DirectoryInfo is still
            // null, a NullReferenceException is thrown here instead of the logged error.
            if (!Package_DirectoryInfo.Exists)
            {
                Log.Write(TextLog2.LogLevels.ERROR, "No connected Repository."); Log.Write();
                Log.RestoreIndent();
                return false;
            }

            ReportProgress(0, 0, true, "Checking for CALVENIXPrep updates...");

            FileInfo x86FI = new FileInfo(Path.Combine(X86_DirectoryInfo.FullName, @"uiuprep.exe"));
            FileInfo amd64FI = new FileInfo(Path.Combine(AMD64_DirectoryInfo.FullName, @"uiuprep.exe"));

            // Check Local Version
            Version x86v = new Version("0.0.0.0");
            Version amd64v = new Version("0.0.0.0");
            if (x86FI.Exists)
            {
                // The local version is rebuilt from the file version fields so that it compares as
                // a four-part Version against the blob version.
                x86v = new Version(
                    FileVersionInfo.GetVersionInfo(x86FI.FullName).FileMajorPart,
                    FileVersionInfo.GetVersionInfo(x86FI.FullName).FileMinorPart,
                    FileVersionInfo.GetVersionInfo(x86FI.FullName).FileBuildPart,
                    FileVersionInfo.GetVersionInfo(x86FI.FullName).FilePrivatePart);
            }
            if (amd64FI.Exists)
            {
                amd64v = new Version(
                    FileVersionInfo.GetVersionInfo(amd64FI.FullName).FileMajorPart,
                    FileVersionInfo.GetVersionInfo(amd64FI.FullName).FileMinorPart,
                    FileVersionInfo.GetVersionInfo(amd64FI.FullName).FileBuildPart,
                    FileVersionInfo.GetVersionInfo(amd64FI.FullName).FilePrivatePart);
            }

            Log.Write("Current Version (x86):\t\t" + x86v.ToString());
            Log.Write("Current Version (amd64):\t" + amd64v.ToString());
            Log.Write();


            // Version Check
            bool x86Update = true;
            bool amd64Update = true;
            CloudBlockBlob cbbx86 = UIUBM.CALVENIXPrep_X86_GetLatestBlob(ReleaseChannel);
            Version cbbx86v = UIUBM.GetBlobVersion(cbbx86);
            CloudBlockBlob cbbamd64 = UIUBM.CALVENIXPrep_AMD64_GetLatestBlob(ReleaseChannel);
            Version cbbamd64v = UIUBM.GetBlobVersion(cbbamd64);
            string progMsg = string.Empty;

            if (ReleaseChannel == ReleaseChannels.Stable)
            {
                progMsg = "CALVENIXPrep (x86) ";
            } else
            {
                progMsg = string.Format("CALVENIXPrep (x86 - {0}) ", ReleaseChannelString);
            }

            if (!x86FI.Exists)
            {
                progMsg += "is not present."; Log.Write(progMsg); ReportProgress(0, 0, true, progMsg);
            }
            else if (cbbx86v != x86v)
            {
                progMsg += "is out-of-date. (" + cbbx86v.ToString() + ")"; Log.Write(progMsg); ReportProgress(0, 0, true, progMsg);
            }
            else if (cbbx86.Properties.ContentMD5 != Azure.Utilities.MD5Hash(x86FI.FullName))
            {
                progMsg += "is invalid. (MD5)"; Log.Write(progMsg); ReportProgress(0, 0, true, progMsg);
            }
            else
            {
                progMsg += "is up-to-date. (" + x86v.ToString() + ")"; Log.Write(progMsg); ReportProgress(0, 0, true, progMsg);
                x86Update = false;
            }
            // The fixed pause keeps each status message on screen long enough to read. It adds
            // PROGRESS_DELAY ms (4 s) per step to the run time.
            await Task.Delay(PROGRESS_DELAY);

            if (ReleaseChannel == ReleaseChannels.Stable)
            {
                progMsg = "CALVENIXPrep (amd64) ";
            }
            else
            {
                progMsg = string.Format("CALVENIXPrep (amd64 - {0}) ", ReleaseChannelString);
            }

            if (!amd64FI.Exists)
            {
                progMsg += "is not present."; Log.Write(progMsg); ReportProgress(0, 0, true, progMsg);
            }
            else if (cbbamd64v != amd64v)
            {
                progMsg += "is out-of-date. (" + cbbamd64v.ToString() + ")"; Log.Write(progMsg); ReportProgress(0, 0, true, progMsg);
            }
            else if (cbbamd64.Properties.ContentMD5 != Azure.Utilities.MD5Hash(amd64FI.FullName))
            {
                progMsg += "is invalid. (MD5)"; Log.Write(progMsg); ReportProgress(0, 0, true, progMsg);
            }
            else
            {
                progMsg += "is up-to-date. (" + amd64v.ToString() + ")"; Log.Write(progMsg); ReportProgress(0, 0, true, progMsg);
                amd64Update = false;
            }
            Log.Write();
            await Task.Delay(PROGRESS_DELAY);

            if(!x86Update && !amd64Update)
            {
                Log.Write("No CALVENIXPrep update(s) are available."); Log.Write(); Log.RestoreIndent();
                ReportProgress(0, 0, true, "No CALVENIXPrep update(s) are available.");
                await Task.Delay(PROGRESS_DELAY);

                // Copy to components
                ReportProgress(0, 0, true, "Updating Components...");
                // Even when nothing was downloaded, both executables are copied into the WinPE
                // components folders, overwriting them. This relies on both files existing, which
                // is guaranteed here because a missing file always forces an update.
                x86FI.CopyTo(Path.Combine(Components_X86_DirectoryInfo.FullName, "uiuprep.exe"), true);
                amd64FI.CopyTo(Path.Combine(Components_AMD64_DirectoryInfo.FullName, "uiuprep.exe"), true);
                await Task.Delay(PROGRESS_DELAY);

                return true;
            }
            else if (CancellationToken.IsCancellationRequested)
            {
                Log.Write("Cancel requested."); Log.Write(); Log.RestoreIndent();
                return false;
            }
            else
            {
                if (x86Update)
                {
                    if (ReleaseChannel == ReleaseChannels.Stable)
                    {
                        progMsg = "CALVENIXPrep (x86) ";
                    }
                    else
                    {
                        progMsg = string.Format("CALVENIXPrep (x86 - {0}) ", ReleaseChannelString);
                    }

                    ReportProgress(0, 0, true, string.Format("Downloading {0} update...", progMsg));
                    Log.Write("Update Version (x86):\t\t" + cbbx86v.ToString());
                    // Start resumes rather than resets, so elapsed time may carry over from an
                    // earlier download. Carried-over time only lets the first progress report
                    // through sooner.
                    ProgressStopwatch.Start();
                    UIUBM.ProgressChanged += new ProgressReportDelegate(UIUBM_CALVENIXPrepX86DownloadProgressChanged);
                    // The download blocks and overwrites the executable in place. Attaching the
                    // handler only around this call ties progress events to the x86 message.
                    UIUBM.DownloadBlob(cbbx86, x86FI.FullName);
                    ProgressStopwatch.Stop();
                    UIUBM.ProgressChanged -= new ProgressReportDelegate(UIUBM_CALVENIXPrepX86DownloadProgressChanged);
                    await Task.Delay(PROGRESS_DELAY);

                }
                if (CancellationToken.IsCancellationRequested)
                {
                    Log.Write("Cancel requested."); Log.Write(); Log.RestoreIndent();
                    return false;
                }
                if (amd64Update)
                {
                    if (ReleaseChannel == ReleaseChannels.Stable)
                    {
                        progMsg = "CALVENIXPrep (amd64) ";
                    }
                    else
                    {
                        progMsg = string.Format("CALVENIXPrep (amd64 - {0}) ", ReleaseChannelString);
                    }

                    ReportProgress(0, 0, true, string.Format("Downloading {0} update...", progMsg));
                    Log.Write("Update Version (amd64):\t\t" + cbbamd64v.ToString());
                    ProgressStopwatch.Start();
                    UIUBM.ProgressChanged += new ProgressReportDelegate(UIUBM_CALVENIXPrepAMD64DownloadProgressChanged);
                    UIUBM.DownloadBlob(cbbamd64, amd64FI.FullName);
                    ProgressStopwatch.Stop();
                    UIUBM.ProgressChanged -= new ProgressReportDelegate(UIUBM_CALVENIXPrepAMD64DownloadProgressChanged);
                    await Task.Delay(PROGRESS_DELAY);
                }
                await Task.Delay(PROGRESS_DELAY);

                // Copy to components
                ReportProgress(0, 0, true, "Updating Components...");
                // The components copies are refreshed only after both downloads finish, so each
                // component matches what was just downloaded.
                x86FI.CopyTo(Path.Combine(Components_X86_DirectoryInfo.FullName, "uiuprep.exe"), true);
                amd64FI.CopyTo(Path.Combine(Components_AMD64_DirectoryInfo.FullName, "uiuprep.exe"), true);
                await Task.Delay(PROGRESS_DELAY);

                ReportProgress(0, 0, true, "Downloaded CALVENIXPrep update(s) successfully.");
                await Task.Delay(PROGRESS_DELAY);
                Log.Write(); Log.Write("Downloaded CALVENIXPrep update(s) successfully."); Log.Write();
                Log.RestoreIndent();
                return true;
            }
        }

        /// <summary>
        /// Contacts CALVENIX Cloud endpoint to check for new UDB updates and downloads new if they exist.
        /// </summary>
        public async Task<bool> UDBs_CheckForUpdates()
        {
            Log.StoreIndent();
            Log.Write("Checking for Database Updates:");
            Log.IncreaseIndent(); Log.Write();

            if(!Package_DirectoryInfo.Exists)
            {
                Log.Write(TextLog2.LogLevels.ERROR, "No connected Repository."); Log.Write();
                Log.RestoreIndent();
                return false;
            }

            ReportProgress(0, 0, true, "Checking for database updates...");
            await Task.Delay(PROGRESS_DELAY);
            FileInfo localUdbFi = null;
            string localUdbFilename = "None";
            Version localUdbVersion = new Version("0.0");
            // The newest local UDB is taken from the list built by UDBs_Analyze. If analysis has
            // not run or found nothing, the repository counts as having no database and an update
            // is forced.
            if (UDBs_GetNewest != null)
            {
                localUdbFi = new FileInfo(UDBs_GetNewest.Filepath);
                localUdbFilename = UDBs_GetNewest.ReleaseName;
                localUdbVersion = UDBs_GetNewest.Version;
            }
            Log.Write("Repository UDB:\t\t" + localUdbFilename);
            Log.Write("Version:\t\t" + (localUdbVersion == null ? null : localUdbVersion.ToString()));
            Log.Write();

            bool update = true;
            CloudBlockBlob latestUdbBlob = UIUBM.UDB_GetLatestBlob(ReleaseChannel);
            Version cloudUdbVersion = UIUBM.GetBlobVersion(latestUdbBlob);
            string cloudUdbLabel = string.Empty;
            // The cloud label becomes the local file name. If the blob has no Label metadata,
            // cloudUdbLabel is left null and the file is saved as ".udb".
            latestUdbBlob.Metadata.TryGetValue("Label", out cloudUdbLabel);
            string progMsg = string.Format("Database(s) ({0}) ", ReleaseChannelString);
            Log.Write("Online UDB:\t\t" + cloudUdbLabel);
            Log.Write("Version:\t\t" + (cloudUdbVersion == null ? null : cloudUdbVersion.ToString()));
            Log.Write();

            if (localUdbFi == null || !localUdbFi.Exists)
            {
                progMsg += "are not present."; Log.Write(progMsg); ReportProgress(0, 0, true, progMsg);
            }
            else if (cloudUdbVersion != localUdbVersion)
            {
                progMsg += "are out-of-date."; Log.Write(progMsg); ReportProgress(0, 0, true, progMsg);
            }
            else
            {
                progMsg += "are up-to-date."; Log.Write(progMsg); ReportProgress(0, 0, true, progMsg);
                update = false;
            }
            Log.Write();
            await Task.Delay(PROGRESS_DELAY);

            if (!update)
            {
                Log.Write("No Database update(s) are available."); Log.Write(); Log.RestoreIndent();
                ReportProgress(0, 0, true, "No Database update(s) are available.");
                await Task.Delay(PROGRESS_DELAY);
                // This returns false when no update is needed, which differs from
                // CALVENIXPrep_CheckForUpdates, where true means "up to date or updated". Here true
                // means only that a new database was downloaded.
                return false;
            }

            UIUBM.ProgressChanged += new ProgressReportDelegate(UIUBM_UDBDownloadProgressChanged);
            ProgressStopwatch.Start();
            // The new UDB is written into the repository folder. It does not appear in UDBs until
            // UDBs_Analyze is run again.
            UIUBM.DownloadBlob(latestUdbBlob, Path.Combine(Repository_DirectoryInfo.FullName, cloudUdbLabel + ".udb"));
            ProgressStopwatch.Stop();
            UIUBM.ProgressChanged -= new ProgressReportDelegate(UIUBM_UDBDownloadProgressChanged);
            Log.Write("Downloaded new database(s) successfully."); Log.Write();
            Log.RestoreIndent();
            ReportProgress(0, 0, true, "Downloaded new database(s) successfully.");
            await Task.Delay(PROGRESS_DELAY);
            return true;
        }

        /// <summary>
        /// Analyzes the connected CALVENIX Repository and lists its size
        /// </summary>
        public string Package_Size()
        {
            IsBusy = true;
            int count = 0;
            long bytes = 0;
            ReportProgress(0, 0, true, "Analyzing Package Size...");
            FileInfo[] ProgramFiles = Package_DirectoryInfo.GetFiles("*.*", SearchOption.AllDirectories);
            foreach (FileInfo fi in ProgramFiles)
            {
                bytes += fi.Length;
                // Progress is reported for every file, so very large trees send one event per file
                // with no throttling.
                ReportProgress(++count, ProgramFiles.Count(), false, "Calculating Package Size: " + IO.Utilities.CalculateBytesSuffix(bytes));
            }
            IsBusy = false;
            return IO.Utilities.CalculateBytesSuffix(bytes);
        }

        /// <summary>
        /// Analyzes the connected Repository for valid local UDBs.
        /// </summary>
        public bool UDBs_Analyze()
        {
            Log.StoreIndent();
            Log.Write("Analyzing Databases:");
            Log.IncreaseIndent(); Log.Write();

            // Any previously open UDBs are closed and the list is reset before rescanning, so
            // repeated analysis never keeps stale connections or duplicate entries.
            UDBs_Close();
            if (Repository_DirectoryInfo == null || !Repository_DirectoryInfo.Exists)
            {
                Log.Write(TextLog2.LogLevels.ERROR, "No connected Repository to analyze."); Log.Write();
                Log.RestoreIndent();
                return false;
            }

            List<FileInfo> udbs = Repository_DirectoryInfo.GetFiles("*.udb", SearchOption.TopDirectoryOnly).ToList(); // Repository should only have UDBs at the root level.
            // The name comparison ignores case, so "EXE.UDB" is also skipped.
            udbs.RemoveAll(b => b.Name.Equals("exe.udb", StringComparison.CurrentCultureIgnoreCase)); // remove CALVENIX Executable UDB as its no longer needed (download app updates from Cloud to ensure correct build)
            Log.Write("Databases:\t" + udbs.Count().ToString());
            Log.Write();
            if (udbs.Count() == 0)
            {
                Log.Write(TextLog2.LogLevels.WARNING, "No UDBs were located within the current Repository."); Log.Write();
                Log.RestoreIndent();
                return true;
            }

            int count = 0;
            IsBusy = true;
            object threadlock = new object();
            ReportProgress(count, udbs.Count(), false, "Analyzing Driver Databases...");

            // Attempt to open each udb found within Repository package
            try
            {
                Parallel.ForEach(udbs, new ParallelOptions { MaxDegreeOfParallelism = Multithreaded ? -1 : 1, CancellationToken = this.CancellationToken }, udb =>
                {
                    if(CancellationToken.IsCancellationRequested)
                    {
                        // Cancellation inside the loop closes and clears the list, so a cancelled
                        // analysis leaves no partial set of UDBs. The list is replaced under the
                        // lock that the adds take. The indent may be restored more than once if
                        // several items see the cancellation.
                        lock (threadlock) { UDBs_Close(); }
                        Log?.Write(TextLog2.LogLevels.WARNING, "Cancel requested."); Log?.Write();
                        Log?.RestoreIndent();
                        return;
                    }
                    try
                    {
                        using (DriverUdb u = DriverDatRepository.OpenUdb(udb.FullName, false)) // Open database read-only for performance; no queries needed
                        {
                            // The database is closed straight away, so only its metadata is kept and
                            // no file lock stays held. Later methods work with these closed objects.
                            u.Close(); // Release all DB locks on file

                            // If no exception was thrown, assume this is a valid .udb and store a DriverUdb object
                            lock (threadlock)
                            {
                                // List<T> is not thread-safe, so adds are serialised under the lock.
                                UDBs.Add(u);
                            }
                        }
                    } catch (Exception ex)
                    {
                        Log?.IncreaseIndent();
                        Log?.Write(TextLog2.LogLevels.WARNING, udb.Name.ToUpper() + ": This database is not valid. (" + ex.Message + ")");
                        Log?.DecreaseIndent();
                    }
                    Interlocked.Increment(ref count);
                    ReportProgress(count, udbs.Count(), false, string.Format("Analyzing Driver Databases: {0} / {1}", count, udbs.Count));
                });
            }
            catch (OperationCanceledException)
            {
                // A cancelled loop throws once the items already started are done. The partial
                // list is cleared, the busy flag dropped and the indent restored.
                UDBs_Close();
                IsBusy = false;
                Log?.Write(TextLog2.LogLevels.WARNING, "Cancel requested."); Log?.Write();
                Log?.RestoreIndent();
                return false;
            }
            // The list is re-sorted after the parallel pass because the order in which items were
            // added is not fixed.
            UDBs = UDBs.OrderByDescending(udb => udb.Version).ToList(); // Order newest -> oldest
            Log?.IncreaseIndent();
            Log.Write(string.Format("{0,-40}{1,-20}{2,-10}", "FILE NAME", "LABEL", "VERSION")); Log?.Write();
            foreach (DriverUdb udb in UDBs)
            {
                Log.Write(string.Format("{0,-40}{1,-20}{2,-10}", new FileInfo(udb.Filepath).Name, udb.ReleaseName.ToUpper(), udb.Version.ToString()));
            }
            Log?.DecreaseIndent();
            IsBusy = false;
            Log?.Write(); Log?.RestoreIndent();
            return true;
        }

        /// <summary>
        /// Closes any connections to local UDBs and releases all locks.
        /// </summary>
        private void UDBs_Close()
        {
            UDB_Selected = null;
            if (UDBs != null)
            {
                foreach (DriverUdb udb in UDBs)
                {
                    try
                    {
                        udb.Close();
                    } catch(Exception ex)
                    {
                        Log.Write(TextLog2.LogLevels.WARNING, "Unable to close existing database connection: " + udb.ReleaseName);
                        Log.Write(TextLog2.LogLevels.WARNING, ex.Message);
                        Log.Write();
                    }
                }
            }
            UDBs = new List<DriverUdb>();
        }
        #endregion

        #region Public Extraction IDDCommunity Repository Methods
        /// <summary>
        /// Retrieves required drivers for SCCM WinPE.
        /// </summary>
        /// <param name="udb">The Driver Database to query.</param>
        /// <param name="OSes">List of OperatingSystems to gather drivers for.</param>
        public bool GetWinPECriticalDeviceDrivers(DriverUdb udb, List<OperatingSystemGroup> OSes, string path)
        {
            Log?.StoreIndent();
            Log?.Write("Retrieving WinPE Critical Device Drivers:");
            Log?.IncreaseIndent(); Log?.Write();
            Log?.Write("Extraction path: " + path); Log?.Write();
            bool success = true;
            
            try
            {
                // This separate connection holds the database open for the whole extraction.
                using (DriverDatRepository.OpenUdb(udb.Filepath, false))
                {
                    // Get drivers for each WinPE required device class (SCSIAdapter is left out due to WMI error it triggers; bug)
                    string[] DriverClasses = { "HDC", "SCSCIAdapter", "NET", "USB" };
                    ConcurrentBag<int> driverIDs = new ConcurrentBag<int>(udb.GetDriversByClass(DriverClasses, OSes).Select(i => i.Id).ToList());
                    Log?.Write("Matched Drivers: " + driverIDs.Count.ToString()); Log?.Write();

                    // Extract Drivers to Filesystem
                    if (ExtractDriverPackages(udb, driverIDs, path)) { Log?.Write("Extracted drivers successfully."); }
                    else { Log?.Write(TextLog2.LogLevels.ERROR, "One or more drivers failed to extract successfully."); success = false; }
                }
            } catch (DatException ex)
            {
                ReportProgress(0, 0, false, string.Format("Failed: {0}", ex.Message));
                Log?.Write(ex);
                success = false;
            } catch(Exception ex)
            {
                ReportProgress(0, 0, false, string.Format("Failed with unexpected error: {0}", ex.Message));
                Log?.Write(ex);
                success = false;
            }
            // Cancellation forces a false result even if every extracted driver succeeded, so a
            // partial extraction is never reported as complete.
            if (CancellationToken.IsCancellationRequested) { Log.Write("Cancel requested."); Log.Write(); success = false; }
            Log?.RestoreIndent(); Log?.Write();
            return success;
        }

        /// <summary>
        /// Retrieves all driver packages referenced by driverIDs from UDB into path.
        /// </summary>
        /// <param name="udb">The Driver Database to query.</param>
        /// <param name="driverIDs">A collection of driver id's to extract from UDB.</param>
        /// <param name="path">The destination folder to extract driver packages to.</param>
        private bool ExtractDriverPackages(DriverUdb udb, ConcurrentBag<int> driverIDs, string path)
        {
            // Missing inputs return false, not throw, so the caller logs it as a failed
            // extraction.
            if (udb == null || driverIDs == null || string.IsNullOrEmpty(path)) { return false; }
            bool success = true;
            DirectoryInfo driversOutputDir = new DirectoryInfo(path);
            if (!driversOutputDir.Exists) { driversOutputDir.Create(); }
            int count = 0;

            // Open a new temporary connection to the UDB
            using(DriverUdb threadUdb = DriverDatRepository.OpenUdb(udb.Filepath, false))
            {
                Parallel.ForEach(driverIDs, new ParallelOptions { MaxDegreeOfParallelism = Multithreaded ? -1 : 1, CancellationToken = this.CancellationToken }, driverId => {
                    try
                    {
                        // Create driver's directory within output directory
                        DirectoryInfo driverDI = driversOutputDir.CreateSubdirectory(driverId.ToString());
                        
                        // Get all file components required to extract the driver package
                        ConcurrentBag<DriverUdb.DriverFileInfo> driverFiles = new ConcurrentBag<DriverUdb.DriverFileInfo>();
                        // File info is read through this method's own connection, not the caller's
                        // udb, and the connection is shared by all worker threads.
                        foreach(DriverUdb.DriverFileInfo driverFileInfo in threadUdb.GetDriverFileInfo(driverId))
                        {
                            driverFiles.Add(driverFileInfo);
                        }
                        // Copy and extract each file from the Repository
                        Parallel.ForEach(driverFiles, new ParallelOptions { MaxDegreeOfParallelism = Multithreaded ? -1 : 1, CancellationToken = this.CancellationToken }, dfi =>
                        {
                            try
                            {
                                // Determine source repository file and ensure it exists
                                FileInfo sourceFile = new FileInfo(Path.Combine(Repository_DirectoryInfo.FullName, dfi.RepositoryPath));
                                if(!sourceFile.Exists)
                                {
                                    Log?.Write(TextLog2.LogLevels.WARNING, string.Format("The source file \"{0}\" (Support File ID: {1}) for Driver ID: {2} does not exist.", dfi.RepositoryPath, dfi.SupportFileId, dfi.DriverId));
                                    // A missing source file marks the whole run as failed but does
                                    // not stop the remaining files or drivers. success is only
                                    // ever set to false, so writes from several threads cannot
                                    // race back to true.
                                    success = false;
                                    return;
                                }

                                // Determine full destination path for decompressed file (new file)
                                FileInfo destFile = new FileInfo(Path.Combine(driverDI.FullName, dfi.PkgInstallPath));

                                // Decompress file into its final location
                                Compressor.CopyFileDecompress(sourceFile.FullName, destFile.FullName);

                            } catch(Exception ex)
                            {
                                Log?.Write(TextLog2.LogLevels.ERROR, "Error extracting Driver Support File ID: " + dfi.SupportFileId.ToString());
                                Log?.Write(ex);
                                success = false;
                            }
                        });
                    } catch(Exception ex)
                    {
                        Log?.Write(TextLog2.LogLevels.ERROR, "Error extracting Driver ID: " + driverId.ToString());
                        Log?.Write(ex);
                        success = false;
                    }
                    Interlocked.Increment(ref count);
                    ReportProgress(count, driverIDs.Count, false, string.Format("Copying Drivers: {0} / {1}", count, driverIDs.Count));
                });
            }
            // A cancelled loop stops scheduling new items, and the result is forced to false
            // because some drivers were never extracted.
            if (CancellationToken.IsCancellationRequested) { success = false; }
            return success;
        }
        #endregion

        #region Public Repository Methods
        /// <summary>
        /// Checks every driver referenced within the UDBs against the local driver repository to verify its integrity.
        /// If the CRC flag is set to True, a CRC of every driver file will also be calculated with the UDB's CRC.
        /// </summary>
        public ConcurrentBag<UdbRow> Repository_VerifyIntegrity(bool crc)
        {
            Log.StoreIndent();
            Log.Write("Verifying Repository Integrity:");
            Log.IncreaseIndent(); Log.Write();
            ConcurrentBag<UdbRow> rows = new ConcurrentBag<UdbRow>();
            if(!Package_DirectoryInfo.Exists)
            {
                Log.Write(TextLog2.LogLevels.ERROR, "No connected Repository.");
                Log.Write();
                Log.RestoreIndent();
                return rows;
            }
            if (UDBs == null)
            {
                Log.Write(TextLog2.LogLevels.ERROR, "No UDBs available. (Repository must be analyzed first.)"); Log.Write();
                Log.RestoreIndent();
                return rows;
            }

            ReportProgress(0, 0, false, "Verifying Repository Integrity: Analyzing driver databases...");

            // Get a ConcurrentBag<UdbRow> of all rows in all UDBs
            int count = 0;
            ConcurrentDictionary<string, UdbRow> dict = new ConcurrentDictionary<string, UdbRow>();
            try
            {
                Parallel.ForEach(UDBs, new ParallelOptions { MaxDegreeOfParallelism = Multithreaded ? -1 : 1, CancellationToken = this.CancellationToken }, udb =>
                {
                    Parallel.ForEach(udb.GetFileRows(), new ParallelOptions { MaxDegreeOfParallelism = Multithreaded ? -1 : 1, CancellationToken = this.CancellationToken }, row =>
                    {
                        // The key is the relative repository path, so a file listed in several UDBs is
                        // checked only once. TryAdd keeps whichever row arrives first, and with
                        // multithreading that order is not fixed, so the row used for the size and CRC
                        // comparison may come from any of those UDBs.
                        dict.TryAdd(row.PathFromRepositoryRoot, row);
                    });
                    // The connection is closed once its rows have been read. UDB file locks are held
                    // only while rows are enumerated.
                    udb.Close();
                    ReportProgress(Interlocked.Increment(ref count), UDBs.Count(), false, "Verifying Repository Integrity: Analyzing driver databases...");
                });
            }
            catch (OperationCanceledException)
            {
                // A cancelled pass throws; the check below then returns null.
            }
            // A cancelled run returns null rather than an empty bag, so callers can tell a
            // cancelled check apart from a repository that is fully valid.
            // Repository_DownloadDriverFiles treats both null and an empty bag as "nothing to
            // download".
            if (CancellationToken.IsCancellationRequested) { Log.Write("Cancel requested."); Log.Write(); Log.RestoreIndent(); return null; }
            // Iterate through the ConcurrentBag<UdbRow> searching for each file in the local repository
            count = 0;
            int missing = 0;
            int mismatchSize = 0;
            int mismatchCRC = 0;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                Parallel.ForEach(dict, new ParallelOptions { MaxDegreeOfParallelism = Multithreaded ? -1 : 1, CancellationToken = this.CancellationToken }, kvp =>
                {
                    FileInfo fi = new FileInfo(Path.Combine(Repository_DirectoryInfo.FullName, kvp.Value.PathFromRepositoryRoot));
                    if (!fi.Exists)
                    {
                        rows.Add(kvp.Value);
                        Interlocked.Increment(ref missing);
                    }
                    else if (fi.Length != kvp.Value.CompressedFileLength)
                    {
                        rows.Add(kvp.Value);
                        Interlocked.Increment(ref mismatchSize);
                        Log.Write("Mismatch (Size):\t" + kvp.Value.PathFromRepositoryRoot);
                    }
                    else if (crc && CRC32.GetFileCrc(fi.FullName) != kvp.Value.CompressedCrc)
                    {
                        rows.Add(kvp.Value);
                        Interlocked.Increment(ref mismatchCRC);
                        Log.Write("Mismatch (CRC):\t\t" + kvp.Value.PathFromRepositoryRoot);
                    }
                    Interlocked.Increment(ref count);
                    // Progress is throttled to one report per 250 ms, with the final item always
                    // reported so the bar reaches 100%. The stopwatch is shared across threads, so
                    // a few extra reports may slip through.
                    if (sw.ElapsedMilliseconds >= PROGRESS_TIME || count == dict.Count) { ReportProgress(count, dict.Count, false, string.Format("Verifying Driver File Integrity: {0} / {1} ({2}%)", count, dict.Count, Math.Percentage(count, dict.Count))); sw.Restart(); }
                });
            }
            catch (OperationCanceledException)
            {
                Log.Write("Cancel requested."); Log.Write(); Log.RestoreIndent(); return null;
            }
            sw.Stop();
            Log.Write(); Log.Write("Missing:\t\t" + missing.ToString()); Log.Write("Mismatch (Size):\t" + mismatchSize.ToString());
            if (crc) { Log.Write("Mismatch (CRC):\t\t" + mismatchCRC.ToString()); }
            Log.Write();
            Log.RestoreIndent();
            return rows;
        }

        /// <summary>
        /// Downloads all driver files listed in the provided rows into the local repository.
        /// </summary>
        /// <param name="rows">UDB rows containing driver files to download.</param>
        /// <returns></returns>
        public async Task<bool> Repository_DownloadDriverFiles(ConcurrentBag<UdbRow> rows)
        {
            Log.StoreIndent();
            Log.Write("Downloading Driver Files:");
            Log.IncreaseIndent(); Log.Write();

            if (!Package_DirectoryInfo.Exists)
            {
                Log.Write(TextLog2.LogLevels.ERROR, "No connected Repository."); Log.Write();
                Log.RestoreIndent();
                return false;
            }

            // There are no driver files to download as all rows are valid!
            if(rows == null || rows.IsEmpty)
            {
                Log.Write("No driver files to download."); Log.Write();
                Log.RestoreIndent();
                return true;
            }

            ReportProgress(0, 0, true, "Preparing to download driver files...");

            Dictionary<CloudBlockBlob, string> drivers = new Dictionary<CloudBlockBlob, string>();
            foreach (UdbRow row in rows)
            {
                // The blob URI and the local target are both built from the same relative path.
                // Path.Combine inserts "\" separators, which the comment on this line relies on.
                // Two rows with the same relative path would make Dictionary.Add throw, but
                // Repository_VerifyIntegrity already removes duplicates by that path.
                drivers.Add(new CloudBlockBlob(new Uri(Path.Combine(CALVENIXBlobManager.URI_DRIVERFILES, row.PathFromRepositoryRoot))), Path.Combine(Repository_DirectoryInfo.FullName, row.PathFromRepositoryRoot)); // Use Path.Combine(), not Uri.Combine() to use Windows path separators. ie. "\"
            }
            if (CancellationToken.IsCancellationRequested) { Log.Write("Cancel requested."); Log.Write(); Log.RestoreIndent(); return false; }
            // The handlers are attached just before the bulk download and removed just after it.
            // If they were left attached, progress and log events from later downloads would be
            // routed to these driver-file handlers. The log thread is started before the download
            // and stopped only after the events are detached.
            UIUBM.ProgressChanged += new ProgressReportDelegate(UIUBM_DriverFilesDownloadProgressChanged);
            UIUBM.LogEvent += new ITextLogEventHandler(UIUBM_LogEvent);
            UIUBM.StartLogThread();
            ProgressStopwatch.Start();
            // The download runs synchronously on the calling thread even though the method is
            // async. No await comes before it, so the caller is blocked until every blob is
            // downloaded.
            bool retVal = UIUBM.DownloadBlobs(drivers, Multithreaded);
            ProgressStopwatch.Stop();
            UIUBM.ProgressChanged -= new ProgressReportDelegate(UIUBM_DriverFilesDownloadProgressChanged);
            UIUBM.LogEvent -= new ITextLogEventHandler(UIUBM_LogEvent);
            UIUBM.StopLogThread();

            return retVal;
        }

        /// <summary>
        /// Compares local driver files to in-memory UDBs and removes all files not referenced by a UDB.
        /// Removes all empty directories within Repository.
        /// </summary>
        public void Repository_Cleanup()
        {
            Log.StoreIndent();
            Log.Write("Cleaning up Repository:");
            Log.IncreaseIndent(); Log.Write();

            if (!Package_DirectoryInfo.Exists)
            {
                Log.Write(TextLog2.LogLevels.ERROR, "No connected Repository.");
                Log.Write();
                Log.RestoreIndent();
                return;
            }

            // Ensure UDBs are open and analyzed
            if (UDBs == null || UDBs.Count < 1) { Log.Write(TextLog2.LogLevels.ERROR, "No UDBs available. (Repository must be analyzed first; no valid UDBs available.)"); Log.Write(); Log.RestoreIndent(); return; }

            // Construct HashSet of valid file paths
            ReportProgress(0, 0, true, "Cleaning Repository: Analyzing driver databases...");
            ConcurrentDictionary<string, byte> dict = new ConcurrentDictionary<string, byte>(); // Really not a good fit, but there is no ConcurrentHashSet class
            string repoPath = Repository_DirectoryInfo.FullName;
            // Unlike the other loops, these passes take no cancellation token, so once cleanup
            // starts it runs to completion. Each UDB is closed after its rows are read, which
            // leaves the UDBs list populated with closed connections.
            Parallel.ForEach(UDBs, new ParallelOptions { MaxDegreeOfParallelism = Multithreaded ? -1 : 1 }, udb =>
            {
                Parallel.ForEach(udb.GetFileRows(), new ParallelOptions { MaxDegreeOfParallelism = Multithreaded ? -1 : 1 }, row =>
                {
                    // Paths are stored fully qualified under the repository folder so they can be
                    // matched directly against FileInfo.FullName below. The match is an ordinal,
                    // case-sensitive dictionary lookup, so the casing in the UDB row must match
                    // the casing on disk or the file counts as deprecated.
                    dict.TryAdd(Path.Combine(repoPath, row.PathFromRepositoryRoot), 0);
                });
                udb.Close();
            });
            Log.Write("Expected Driver Files:\t" + dict.Count().ToString());

            // Retrieve all files currently present within the Repository
            ReportProgress(0, 0, true, "Cleaning Repository: Analyzing driver files...");
            List<FileInfo> driverFiles = Repository_DirectoryInfo.GetFiles("*.*", SearchOption.AllDirectories).ToList();
            // UDB files sit in the same folder tree but are never listed as file rows, so they are
            // excluded here to stop the deletion pass from removing the databases themselves. The
            // comparison ignores case, so a file ending ".UDB" is excluded too.
            driverFiles.RemoveAll(fi => fi.Extension.Equals(".udb", StringComparison.OrdinalIgnoreCase));
            Log.Write("Actual Driver Files:\t" + driverFiles.Count().ToString()); Log.Write();
            Log.IncreaseIndent();
            // Compare each file in the Repository to valid file string paths
            ReportProgress(0, 0, true, "Cleaning Repository: Removing deprecated files...");
            Parallel.ForEach(driverFiles, new ParallelOptions { MaxDegreeOfParallelism = Multithreaded ? -1 : 1 }, repoDriverFile =>
            {
                byte outVar;
                // A repository file is kept only if some open UDB references its exact full path.
                // This is why cleanup refuses to run with no UDBs loaded, since every driver file
                // would then be deleted.
                if (!dict.TryGetValue(repoDriverFile.FullName, out outVar)) // File was NOT found within UDBs... so get rid of it!
                { 
                    Log.Write("Deprecated:\t" + repoDriverFile.FullName);
                    repoDriverFile.Delete();
                } else if(repoDriverFile.Length == 0) // also, remove any empty (0 length) driver files; had some unusual cases where 0 length files were left from CALVENIX
                {
                    Log.Write("Empty:\t" + repoDriverFile.FullName);
                    repoDriverFile.Delete();
                }
            });
            Log.DecreaseIndent();
            ReportProgress(0, 0, true, "Cleaning Repository: Removing empty directories...");
            // Remove any leftover empty directories
            IO.Directory.DeleteEmptyDirectories(Repository_DirectoryInfo.FullName);
            ReportProgress(0, 0, false, "Cleaning Repository: Finished.");
            Log.RestoreIndent();
        }
        #endregion
    }
}
