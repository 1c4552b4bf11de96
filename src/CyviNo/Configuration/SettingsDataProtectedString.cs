/*
 * A string setting that adds no behaviour of its own. Both constructors hand their arguments to
 * SettingsModelBase<string>: one passes only a default, the other a current value as well.
 */
namespace CyviNo.Configuration
{
    public class SettingsDataProtectedString : SettingsModelBase<string>
    {
        #region public

        public SettingsDataProtectedString(string argument, string title, string description, string category, string defaultValue, SettingLevelType level) : base(argument, title, description, category, defaultValue, level) { }
        public SettingsDataProtectedString(string argument, string title, string description, string category, string value, string defaultValue, SettingLevelType level) : base(argument, title, description, category, value, defaultValue, level) { }

        #endregion
    }
}
