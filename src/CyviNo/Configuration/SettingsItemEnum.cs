/*
 * Adds nothing to its base. Convert.ToString writes an enum value by its name, and the type
 * converter parses that name back.
 */
namespace CyviNo.Configuration
{
    public class SettingsItemEnum<T> : SettingsModelBase<T> where T : struct
    {
        #region public

        public SettingsItemEnum(string argument, string title, string description, string category, T defaultValue, SettingLevelType level) : base(argument, title, description, category, defaultValue, level) { }

        #endregion
    }
}
