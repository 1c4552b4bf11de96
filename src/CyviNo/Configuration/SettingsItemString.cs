namespace CyviNo.Configuration
{
    public class SettingsItemString : SettingsModelBase<string>
    {
        #region public

        /// <summary>
        /// The default also becomes the starting value.
        /// </summary>
        public SettingsItemString(string argument, string title, string description, string category, string defaultValue, SettingLevelType level) : base(argument, title, description, category, defaultValue, level) { }
        /// <summary>
        /// The starting value may differ from the default, and DefaultValue keeps the second
        /// string.
        /// </summary>
        public SettingsItemString(string argument, string title, string description, string category, string value, string defaultValue, SettingLevelType level) : base(argument, title, description, category, value, defaultValue, level) { }

        #endregion
    }
}
