/*
 * Repository settings split into a platform group and an update group. Each group raises its own
 * PropertyChanged only when a value really changes. Settings forwards both groups' events as its
 * own, so one handler on Settings hears every change. The args keep the inner property name, e.g.
 * "Database" rather than "Updates.Database". No name appears in both groups, so the name alone
 * still identifies the setting.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CyviNo.Enumerations;

namespace CyviNo.Repository
{
    /// <summary>
    /// The settings a repository keeps in its Settings.ini. PropertyChanged is raised when a
    /// platform or update setting changes; LastEditUser is only recorded.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class Settings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string LastEditUser { get; set; }
        /// <summary>
        /// The private setter keeps the instance the constructor subscribed to; a replaced group's
        /// events would not reach Settings.
        /// </summary>
        public PlatformSettings Platforms { get; private set; } = new PlatformSettings();
        public UpdateSettings Updates { get; private set; } = new UpdateSettings();

        public Settings()
        {
            // Re-raises with this Settings as sender but the same args, so e.PropertyName stays
            // the group's property name.
            Platforms.PropertyChanged += (sender, e) => PropertyChanged?.Invoke(this, e);
            Updates.PropertyChanged += (sender, e) => PropertyChanged?.Invoke(this, e);
        }
    }

    /// <summary>
    /// Raises PropertyChanged when a property set through SetValue takes a new value.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public abstract class SettingsGroup : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling setter's property, e.g. "WIN7_X86"
        /// when called from that setter.
        /// </summary>
        protected void SetValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Assigning the current value again neither writes nor raises anything. For the bool
            // and enum fields here, the default comparer compares values.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                // Raised after the field is written, so a handler that reads the property sees the
                // new value.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class PlatformSettings : SettingsGroup
    {
        /// <summary>
        /// All start false, so setting one to false at first raises no event.
        /// </summary>
        private bool win810Amd64, win810X86, win7Amd64, win7X86;

        public bool WIN810_AMD64 { get { return win810Amd64; } set { SetValue(ref win810Amd64, value); } }
        public bool WIN810_X86 { get { return win810X86; } set { SetValue(ref win810X86, value); } }
        public bool WIN7_AMD64 { get { return win7Amd64; } set { SetValue(ref win7Amd64, value); } }
        public bool WIN7_X86 { get { return win7X86; } set { SetValue(ref win7X86, value); } }
    }

    public class UpdateSettings : SettingsGroup
    {
        /// <summary>
        /// Starts at the enum's zero value until set.
        /// </summary>
        private ReleaseChannels releaseChannel;
        private bool components, database, discoveryTool, crcValidation;

        public ReleaseChannels ReleaseChannel { get { return releaseChannel; } set { SetValue(ref releaseChannel, value); } }
        public bool Components { get { return components; } set { SetValue(ref components, value); } }
        public bool Database { get { return database; } set { SetValue(ref database, value); } }
        public bool DiscoveryTool { get { return discoveryTool; } set { SetValue(ref discoveryTool, value); } }
        public bool CRCValidation { get { return crcValidation; } set { SetValue(ref crcValidation, value); } }
    }
}
