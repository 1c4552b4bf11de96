using System;
using System.Globalization;

namespace CyviNo.Configuration
{
    /// <summary>
    /// Stored in the round-trip form, so the value reads back to the tick with its kind.
    /// </summary>
    public class SettingsItemDateTime : SettingsModelBase<DateTime>
    {
        #region public

        public SettingsItemDateTime(string argument, string title, string description, string category, DateTime defaultValue, SettingLevelType level) : base(argument, title, description, category, defaultValue, level) { }

        public override string ValueString
        {
            get
            {
                return Value.ToString("o", CultureInfo.InvariantCulture);
            }
            set
            {
                Value = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
        }

        #endregion
    }
}
