using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using CyviNo.Enumerations;

namespace CALVENIX.Sysprep
{
    /// <summary>
    /// The settings of an unattend answer file, as a derived class reads and writes them in its
    /// own format.
    /// </summary>
    public abstract class SysprepBase : INotifyPropertyChanged
    {
        #region Types

        public enum ProtectYourPCTypes
        {
            INSTALL_ALL,
            INSTALL_IMPORTANT,
            ASK_LATER
        }

        public enum NetworkLocations
        {
            Home,
            Work,
            Other
        }

        /// <summary>
        /// A Windows time zone: the name shown to a user, and the standard name an answer file
        /// stores.
        /// </summary>
        public class TimeZoneInfo
        {
            public string Display { get; set; }
            public string Std { get; set; }
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        /// <summary>
        /// The Windows time zones, read from the table shipped in this assembly (TimeZones.txt:
        /// one zone a line, its standard name and its display name separated by a tab).
        /// </summary>
        public static IList<TimeZoneInfo> XMLTimeZones { get; } = LoadTimeZones();

        public abstract Architectures Architecture { get; set; }
        public abstract string ComputerName { get; set; }
        public abstract string AdministratorPassword { get; set; }
        public abstract string RegisteredOwner { get; set; }
        public abstract string RegisteredOrganization { get; set; }
        public abstract string ProductKey { get; set; }
        public abstract string ProductKey1 { get; set; }
        public abstract string ProductKey2 { get; set; }
        public abstract string ProductKey3 { get; set; }
        public abstract string ProductKey4 { get; set; }
        public abstract string ProductKey5 { get; set; }
        public abstract NetworkLocations NetworkLocation { get; set; }
        public abstract bool AutoLogon { get; set; }
        public abstract string AutoLogonUserName { get; set; }
        public abstract string AutoLogonUserPassword { get; set; }
        public abstract bool JoinWorkgroup { get; set; }
        public abstract string WorkgroupName { get; set; }
        public abstract bool JoinDomain { get; set; }
        public abstract string DomainName { get; set; }
        public abstract string DomainUserName { get; set; }
        public abstract string DomainUserPassword { get; set; }
        public abstract string TimeZone { get; set; }
        public abstract ProtectYourPCTypes ProtectYourPC { get; set; }
        public abstract bool MaintainDefaultAdministratorProfile { get; set; }
        public abstract bool CopyDefaultAdministratorProfile { get; set; }
        public abstract bool SkipMachineOOBE { get; set; }

        #endregion

        #region Public

        public abstract bool Reset();
        public abstract void InitializeProperties();
        public abstract void SetCurrentTimeZone();
        public abstract bool Load(string path);
        public abstract bool Save(string path);

        /// <summary>
        /// The standard name of the machine's current time zone.
        /// </summary>
        public string GetCurrentSystemTimeZone()
        {
            return System.TimeZoneInfo.Local.StandardName;
        }

        #endregion

        #region Protected

        /// <summary>
        /// A null name tells listeners that every property may have changed.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Private

        private static IList<TimeZoneInfo> LoadTimeZones()
        {
            List<TimeZoneInfo> zones = new List<TimeZoneInfo>();
            using (StreamReader reader = new StreamReader(typeof(SysprepBase).Assembly.GetManifestResourceStream("CALVENIX.Sysprep.TimeZones.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split('\t');
                    if (fields.Length == 2)
                    {
                        zones.Add(new TimeZoneInfo { Std = fields[0], Display = fields[1] });
                    }
                }
            }
            return zones.AsReadOnly();
        }

        #endregion
    }
}
