/*
 * Reads a password-protected SQL Server Compact UDB. The constructor keeps one connection only
 * long enough to read UdbProperties, and it closes that connection and rethrows if anything fails.
 * Each public query goes through Query, which opens a fresh connection from the stored connection
 * string, copies every row into a list through a callback, and closes it. GetDriversByClass builds
 * one numbered parameter for each device class and each distinct operating system platform.
 * Because query results are plain objects and lists, nothing a caller holds depends on an open
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using CyviNo.Repository;

namespace CyviNo.Dat
{
    /// <summary>
    /// A UDB driver database (tables: UdbSchema.sql beside this file). The file is held open from
    /// construction until Close or Dispose; every query opens a connection of its own, so queries
    /// still answer after Close and may run from several threads at once.
    /// </summary>
    public class DriverUdb : IDisposable
    {
        #region Types

        /// <summary>
        /// One file of a driver package: where it lies compressed in the repository, where it goes
        /// in the package, and the CRC of its decompressed content.
        /// </summary>
        public class DriverFileInfo
        {
            /// <summary>
            /// The unboxing casts in GetDriverFileInfo need DriverId to be an int column and Crc a
            /// bigint column. Any other type throws InvalidCastException.
            /// </summary>
            public int DriverId { get; set; }
            public int SupportFileId { get; set; }
            /// <summary>
            /// This is the path of the compressed file relative to the repository root.
            /// </summary>
            public string RepositoryPath { get; set; }
            public string PkgInstallPath { get; set; }
            public long Crc { get; set; }
        }

        /// <summary>
        /// A driver of the database.
        /// </summary>
        public class DriverInfo
        {
            public int Id { get; set; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// The connection string is kept so Query can open connections after the constructor's own
        /// one is gone.
        /// </summary>
        private readonly string connectionString;
        /// <summary>
        /// This field is null after Close, and GetProperty works only while it is set.
        /// </summary>
        private SqlCeConnection connection;

        #endregion

        #region Public Members

        public string Filepath { get; private set; }
        /// <summary>
        /// The value is stored as given. Nothing in this class reads it.
        /// </summary>
        public bool IsTrial { get; private set; }
        public Version Version { get; private set; }
        public string ReleaseName { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Opens the UDB and reads its version and release label; throws when the file is not a
        /// UDB.
        /// </summary>
        public DriverUdb(string filepath, string password, bool isTrial)
        {
            Filepath = filepath;
            IsTrial = isTrial;
            // The password and the encryption flag go into every connection opened from this
            // string.
            connectionString = "Data Source='" + filepath + "'; Password='" + password + "'; Encrypt = TRUE";
            connection = new SqlCeConnection(connectionString);
            try
            {
                connection.Open();
                // The version comes from two properties. A missing one throws DatException, and a
                // non-numeric one throws FormatException from int.Parse.
                Version = new Version(int.Parse(GetProperty("DbVersionMajor")), int.Parse(GetProperty("DbVersionMinor")));
                ReleaseName = GetProperty("DbVersionReleaseLabel");
            }
            catch
            {
                // The caller gets no object to Dispose when the constructor throws, so the file is
                // released here before the exception is rethrown with its stack.
                Close();
                throw;
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Each driver file joins to its support file by SupportFileId. A driver with no files
        /// gives an empty list.
        /// </summary>
        public List<DriverFileInfo> GetDriverFileInfo(int driverId)
        {
            return Query(
                "SELECT DriverSupportFiles.DriverId, DriverSupportFiles.SupportFileId, SupportFiles.PathFromRepositoryRoot, DriverSupportFiles.PkgInstallPath, SupportFiles.Crc " +
                "FROM DriverSupportFiles INNER JOIN SupportFiles ON DriverSupportFiles.SupportFileId = SupportFiles.ID WHERE DriverSupportFiles.DriverId = @driverId",
                new Dictionary<string, object> { { "@driverId", driverId } },
                reader => new DriverFileInfo
                {
                    DriverId = (int)reader.GetValue(0),
                    SupportFileId = (int)reader.GetValue(1),
                    RepositoryPath = reader.GetValue(2).ToString(),
                    PkgInstallPath = reader.GetValue(3).ToString(),
                    Crc = (long)reader.GetValue(4),
                });
        }

        /// <summary>
        /// This lists every support file in the repository, one row each, with its compressed
        /// length and CRC.
        /// </summary>
        public List<UdbRow> GetFileRows()
        {
            return Query(
                "SELECT PathFromRepositoryRoot, CompressedFileLength, CompressedCrc FROM SupportFiles",
                new Dictionary<string, object>(),
                reader => new UdbRow
                {
                    PathFromRepositoryRoot = reader.GetValue(0).ToString(),
                    CompressedFileLength = (long)reader.GetValue(1),
                    CompressedCrc = (long)reader.GetValue(2),
                });
        }

        /// <summary>
        /// The drivers of the given device classes that support an operating system of the given
        /// groups.
        /// </summary>
        public List<DriverInfo> GetDriversByClass(string[] classes, List<OperatingSystemGroup> groups)
        {
            // Every value travels as a parameter, and only the generated parameter names are put
            // into the SQL text.
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            List<string> classNames = new List<string>();
            List<string> osNames = new List<string>();
            foreach (string deviceClass in classes)
            {
                // The names are numbered by count. For example, classes "Net" and "Display" give
                // "@class0" and "@class1".
                classNames.Add("@class" + classNames.Count);
                parameters.Add(classNames.Last(), deviceClass);
            }
            // Distinct keeps a platform shared by several groups to one parameter. Two groups
            // listing the same three platforms give "@os0" to "@os2".
            foreach (UDB_OS_Platforms platform in groups.SelectMany(group => group.Platforms).Distinct())
            {
                osNames.Add("@os" + osNames.Count);
                parameters.Add(osNames.Last(), (int)platform);
            }
            // DISTINCT returns a driver once even when it supports several of the matching
            // platforms.
            return Query(
                string.Format("SELECT DISTINCT Drivers.ID FROM Drivers INNER JOIN DriverOperatingSystems ON DriverOperatingSystems.DriverId = Drivers.ID WHERE Drivers.Class IN ({0}) AND DriverOperatingSystems.OsId IN ({1})",
                    string.Join(", ", classNames), string.Join(", ", osNames)),
                parameters,
                reader => new DriverInfo { Id = (int)reader.GetValue(0) });
        }

        /// <summary>
        /// Releases the file; the object keeps its properties and still answers queries.
        /// </summary>
        public void Close()
        {
            // The null check makes repeated Close calls and a Dispose after Close do nothing.
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        #endregion

        #region Private

        /// <summary>
        /// This uses the constructor's connection, so it works only before Close.
        /// </summary>
        private string GetProperty(string name)
        {
            using (SqlCeCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = "SELECT Value FROM UdbProperties WHERE Name = @name";
                command.Parameters.AddWithValue("@name", name);
                object value = command.ExecuteScalar();
                // ExecuteScalar gives null when no row matches the name.
                if (value == null)
                {
                    throw new DatException(string.Format("The UDB property '{0}' is missing.", name));
                }
                return value.ToString();
            }
        }

        /// <summary>
        /// The read callback runs on the current row of the reader. It must copy what it needs,
        /// because the reader is gone once Query returns.
        /// </summary>
        private List<T> Query<T>(string sql, Dictionary<string, object> parameters, Func<SqlCeDataReader, T> read)
        {
            List<T> rows = new List<T>();
            // A separate connection per call is what lets queries run after Close and on several
            // threads.
            using (SqlCeConnection queryConnection = new SqlCeConnection(connectionString))
            {
                queryConnection.Open();
                using (SqlCeCommand command = queryConnection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = sql;
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                    }
                    using (SqlCeDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(read(reader));
                        }
                    }
                }
            }
            return rows;
        }

        #endregion
    }
}
