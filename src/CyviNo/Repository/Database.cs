using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace CyviNo.Repository
{
    /// <summary>
    /// The driver databases of a repository.
    /// </summary>
    public class DatabaseCollection : List<Database>
    {
    }

    /// <summary>
    /// A UDB as Repository.Databases_Analyze reads it: its UdbProperties and, on a deep pass, its
    /// drivers by id.
    /// </summary>
    public class Database
    {
        public FileInfo FileInfo { get; set; }
        public string Version { get; set; }
        public string Type { get; set; }
        public string FeatureLevel { get; set; }
        public string VersionID { get; set; }
        public string VersionMajor { get; set; }
        public string VersionMinor { get; set; }
        public string ReleaseLabel { get; set; }
        public bool Licensed { get; set; }
        public ConcurrentDictionary<string, Driver> Drivers { get; private set; } = new ConcurrentDictionary<string, Driver>();

        public override string ToString()
        {
            return FileInfo?.Name;
        }
    }

    public class Driver
    {
        public string Class { get; set; }
        public List<string> HardwareIDs { get; private set; } = new List<string>();
        /// <summary>
        /// The compressed CRC of each support file by its path from the repository root.
        /// </summary>
        public Dictionary<string, long> SupportFiles { get; private set; } = new Dictionary<string, long>();
        public Dictionary<UDB_OS_Platforms, Platform> Platforms { get; private set; } = new Dictionary<UDB_OS_Platforms, Platform>();
    }

    /// <summary>
    /// A driver's support for one operating system.
    /// </summary>
    public class Platform
    {
        public bool Signed { get; set; }
        public List<string> Triggers { get; private set; } = new List<string>();
    }
}
