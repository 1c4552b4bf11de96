using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviNo.Cryptography;
using CyviNo.Delegates;
using CyviNo.Interfaces;

namespace CyviNo.Dat
{
    /// <summary>
    /// This class provdies generic access to the a "Driver Archive Tool" driver repository, which consists of a series of
    /// compressed driver files and a UDB. The repository root folder is specified at construction, and it is assumed this
    /// folder is a destination for pulling down online components.
    /// </summary>
    public class DriverDatRepository : IDisposable, IReportProgress
    {
        // Placeholder: supply the obfuscated UDB password.
        private static readonly uint[] _DefaultUdbPasswordObfuscated = new uint[] { 0x00000000 };

        private DirectoryInfo _repositoryRootFolder;
        private DriverUdb _udb;
        private bool _disposed;

        public event ProgressReportDelegate ProgressChanged;

        public string RepositoryPath
        {
            get { return _repositoryRootFolder.FullName; }
        }

        public DriverUdb Udb
        {
            get
            {
                return _udb;
            }
        }

        /// <summary>
        /// Constrcut a new Repository object via specification of the repository root folder name. 
        /// </summary>
        /// <param name="rootFolder">Root folder of the driver repository.</param>
        public DriverDatRepository(string rootFolder)
        {
            _udb = null;
            _repositoryRootFolder = new DirectoryInfo(rootFolder);
            if (!_repositoryRootFolder.Exists)
                throw new DirectoryNotFoundException(rootFolder);
        }

        /// <summary>
        /// This function will open the specified member .UDB file. This only needs to be called if access to the
        /// UDB or driver packages in the respository is required by the caller.
        /// </summary>
        /// <param name="filepath">Path of .UDB database containing driver data</param>
        /// <param name="isTrial">Whether the .UDB file is opened in trial mode</param>
        public DriverUdb SetUdb(string filepath, bool isTrial)
        {
            // The previous UDB is disposed, as in the overload that takes an opened UDB.
            if (_udb != null)
                _udb.Dispose();
            _udb = new Dat.DriverUdb(filepath, StringObfuscator.UnobfuscateIntArray(_DefaultUdbPasswordObfuscated), isTrial);
            return _udb;
        }

        /// <summary>
        /// Associates an already opened UDB with this repository, disposing any previously associated UDB.
        /// </summary>
        public void SetUdb(DriverUdb udb)
        {
            // Disposing the old UDB releases its file so it can be moved or deleted by the caller.
            if (_udb != null)
                _udb.Dispose();
            _udb = udb;
        }

        /// <summary>
        /// This function will open the specified .UDB file without associating it with a repository.
        /// </summary>
        /// <param name="filepath">Path of .UDB database containing driver data</param>
        /// <param name="isTrial">Whether the .UDB file is opened in trial mode</param>
        public static DriverUdb OpenUdb(string filepath, bool isTrial)
        {
            return new Dat.DriverUdb(filepath, StringObfuscator.UnobfuscateIntArray(_DefaultUdbPasswordObfuscated), isTrial);
        }

        /// <summary>
        /// Decompress the files of a driver package into the destination path, verifying each file's CRC
        /// </summary>
        public void CopyDriverPackage(int driverId, string destinationpath)
        {
            if (_udb == null)
                throw new DatException("There is no UDB associated with this Repository");

            var files = _udb.GetDriverFileInfo(driverId);

            // An empty file list is treated as an unknown driver ID.
            if (files.Count < 1)
                throw new DatException(string.Format("Driver with ID '{0}' not found in database.", driverId));

            foreach (DriverUdb.DriverFileInfo file in files)
            {
                FileInfo sourceFile = null;
                FileInfo destFile = null;
                try
                {
                    sourceFile = new FileInfo(CombineWithinFolder(_repositoryRootFolder.FullName, file.RepositoryPath));
                    if (!sourceFile.Exists)
                        throw new DatException(string.Format("Repository file '{0}' does not exist.", sourceFile.FullName));

                    // The destination uses the package install path, whereas CopyDriver uses the
                    // repository path, so the two methods can lay out files differently.
                    destFile = new FileInfo(CombineWithinFolder(destinationpath, file.PkgInstallPath));
                    // An existing file is kept only if its CRC matches the database value; it is
                    // never overwritten.
                    if (destFile.Exists)
                    {
                        if (CRC32.GetFileCrc(destFile.FullName) != file.Crc)
                            throw new DatException(string.Format("Unidentical file of same name exists at '{0}'.", destFile.FullName));
                    }
                    else
                    { 
                        Compressor.CopyFileDecompress(sourceFile.FullName, destFile.FullName);
                        // The CRC is checked against the decompressed output, so a corrupt archive
                        // or an incomplete write is reported here.
                        if (CRC32.GetFileCrc(destFile.FullName) != file.Crc)
                            throw new DatException(string.Format("File copy CRC check failed. '{0}'.", destFile.FullName));
                    }
                }
                catch(DatException)
                {
                    throw;
                }
                catch(Exception e)
                {
                    // The null-conditional operators are needed because either FileInfo may still
                    // be null if path building failed.
                    throw new DatException(
                        string.Format(
                            "Unexpected exception during file copy/decompress. Source: {0}, Destination: {1}",
                                sourceFile?.FullName, destFile?.FullName), e);
                }
            }
        }

        /// <summary>
        /// This function copies a driver from a DATR driver repository to a new location
        /// </summary>
        public void CopyDriver(int driverID, string destinationPath)
        {
            if (_udb == null)
                throw new DatException("There is no UDB associated with this Repository.");

            var files = _udb.GetDriverFileInfo(driverID);
            if (files.Count < 1)
                throw new DatException("No driver files were identified as associated with Driver ID: " + driverID);


            foreach (DriverUdb.DriverFileInfo file in files)
            {
                FileInfo srcFile = new FileInfo(CombineWithinFolder(_repositoryRootFolder.FullName, file.RepositoryPath));
                FileInfo destFile = new FileInfo(CombineWithinFolder(destinationPath, file.RepositoryPath));
                if (!srcFile.Exists)
                    throw new DatException(string.Format("The requested source driver file, '{0}', for Driver ID {1} does not exist.", srcFile.FullName, driverID));
                if (destFile.Exists)
                {
                    // Here the existing file is compared with the raw source file's CRC, not the
                    // database CRC, since this method copies without decompressing.
                    if(CRC32.GetFileCrc(destFile.FullName)!= CRC32.GetFileCrc(srcFile.FullName))
                        throw new DatException(string.Format("Unidentical file of the same name exists at '{0}'.", destFile.FullName));
                    // An identical file is already in place, so it is skipped rather than copied
                    // again.
                    continue;
                }
                try
                {
                    // FileInfo.CopyTo does not create missing folders, so the destination folder
                    // is created first.
                    if (!Directory.Exists(destFile.DirectoryName))
                        Directory.CreateDirectory(destFile.DirectoryName);
                    // CopyTo without overwrite throws if the file appeared after the existence
                    // check; that case is reported as a copy error.
                    srcFile.CopyTo(destFile.FullName);
                }
                catch (Exception ex)
                {
                    // Only the inner message is kept; the original exception is not attached as
                    // the inner exception.
                    throw new DatException(string.Format("Error copying '{0}' to '{1}': {2}", srcFile.FullName, destFile.FullName, ex.Message));
                }
            }
        }

        /// <summary>
        /// Combines a folder with a relative file path and ensures the result lies inside that folder.
        /// </summary>
        private static string CombineWithinFolder(string folder, string relativePath)
        {
            // An empty or null folder means the current directory; the folder is made absolute
            // first so the prefix test below compares like with like.
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string combined = Path.GetFullPath(Path.Combine(baseFull, relativePath));
            // The separator is appended so that a sibling such as "C:\RepoX" is not accepted as
            // lying inside "C:\Repo". A folder already ending in a separator, such as a drive
            // root, is used as is.
            string prefix = baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            // The comparison ignores case to match the file system's case handling; a relative
            // path with ".." or a rooted path that escapes the folder is rejected here.
            if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new DatException(string.Format("File path '{0}' lies outside of folder '{1}'.", relativePath, baseFull));
            return combined;
        }

        /// <summary>
        /// Get the list of DriverArchiveTool Dat Repository .udb Files
        /// </summary>
        public List<FileInfo> GetDriverUdbFiles()
        {
            // Only the root folder is searched; UDB files in subfolders are not listed.
            return this._repositoryRootFolder.GetFiles("*.udb", SearchOption.TopDirectoryOnly).ToList();
        }

        #region IDisposable Support
        /// <summary>
        /// Dispose this object - this will free the UDB so that it may be deleted/moved/whatever caller requires.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless.
            if (!_disposed)
            {
                // The UDB is only disposed on an explicit Dispose call, not from a finalizer,
                // because it is a managed object that may already be finalized.
                if (disposing && _udb != null)
                {
                    _udb.Dispose();
                }
                _udb = null;
                _disposed = true;
            }
        }
        #endregion

        #region IReportProgress
        /// <summary>
        /// ProgressReport ipmlementation
        /// </summary>
        public void ReportProgress(long current, long total, bool indeterminate, string message)
        {
            // The null check avoids an exception when no handler is subscribed.
            if (ProgressChanged != null)
                ProgressChanged(current, total, indeterminate, message);
        }
        #endregion
    }
}
