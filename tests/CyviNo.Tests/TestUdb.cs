/*
 * Builds SQLite UDB files for tests. Create runs the schema script found beside the test assembly
 * and stores the version properties. AddDriver adds driver rows and writes each file
 * LZMA-compressed under a repository root, recording lengths and CRCs that match those bytes.
 * Execute opens a new connection for each statement and binds values by position as @p0, @p1 and
 * so on. Create has to run before AddDriver, because the tables come from the schema.
 */
using System;
using System.IO;
using System.Linq;
using CyviNo.Repository;
using Mono.Data.Sqlite;
using SharpCompress.Compressors.LZMA;

namespace CyviNo.Tests
{
    /// <summary>
    /// Makes UDBs from the shipped schema, and driver files compressed as a repository holds them.
    /// </summary>
    public static class TestUdb
    {
        public static string Create(string path, int major, int minor, string label)
        {
            Execute(path, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UdbSchema.sql")));
            // Each tuple becomes one name/value row; for example, major 5 and minor 2 are stored
            // as the strings "5" and "2".
            foreach (var property in new[] { ("DbVersionMajor", major.ToString()), ("DbVersionMinor", minor.ToString()), ("DbVersionReleaseLabel", label), ("TrialOrLive", "LIVE") })
            {
                Execute(path, "INSERT INTO UdbProperties (Name, Value) VALUES (@p0, @p1)", property.Item1, property.Item2);
            }
            return path;
        }

        public static void Execute(string path, string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    for (int i = 0; i < values.Length; i++)
                    {
                        // The i-th value binds to @pi, so the SQL must name its parameters in the
                        // same order as the values.
                        command.Parameters.AddWithValue("@p" + i, values[i]);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The .lzma form of data: 5 property bytes, the 8-byte little-endian size, the data.
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            MemoryStream compressed = new MemoryStream();
            byte[] properties;
            // The properties are read before writing, and disposing the stream at the end of the
            // using block finishes the encoder output in compressed.
            using (LzmaStream lzma = new LzmaStream(new LzmaEncoderProperties(), false, compressed))
            {
                properties = lzma.Properties;
                lzma.Write(data, 0, data.Length);
            }
            // For 11 bytes of data, the result is the 5 property bytes, then 8 bytes holding 11,
            // then the encoded stream.
            return properties.Concat(BitConverter.GetBytes((long)data.Length)).Concat(compressed.ToArray()).ToArray();
        }

        public static uint Crc(byte[] data)
        {
            // CRC32.GetFileCrc works on a file, so the bytes go through a temporary file that is
            // deleted afterwards.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, data);
            uint crc = CRC32.GetFileCrc(path);
            File.Delete(path);
            return crc;
        }

        /// <summary>
        /// Adds a driver of a class for one OS, with its files: each is written compressed under
        /// root at its repository path and listed in the UDB with its package path and CRCs.
        /// </summary>
        public static void AddDriver(string udb, string root, int driverId, string deviceClass, UDB_OS_Platforms os, params (int id, string repositoryPath, string pkgInstallPath, string content)[] files)
        {
            Execute(udb, "INSERT INTO Drivers (ID, Class) VALUES (@p0, @p1)", driverId, deviceClass);
            // Every driver added here is marked as signed for its one OS.
            Execute(udb, "INSERT INTO DriverOperatingSystems (DriverId, OsId, IsSigned) VALUES (@p0, @p1, 1)", driverId, (int)os);
            foreach (var file in files)
            {
                byte[] content = System.Text.Encoding.UTF8.GetBytes(file.content);
                byte[] compressed = Compress(content);
                string path = Path.Combine(root, file.repositoryPath);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, compressed);
                // INSERT OR REPLACE lets two drivers list the same file id, with the later row
                // winning. CompressedCrc covers the stored bytes and Crc covers the original
                // content.
                Execute(udb, "INSERT OR REPLACE INTO SupportFiles (ID, PathFromRepositoryRoot, CompressedFileLength, CompressedCrc, Crc) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    file.id, file.repositoryPath, (long)compressed.Length, (long)Crc(compressed), (long)Crc(content));
                Execute(udb, "INSERT INTO DriverSupportFiles (DriverId, SupportFileId, PkgInstallPath) VALUES (@p0, @p1, @p2)", driverId, file.id, file.pkgInstallPath);
            }
        }
    }
}
