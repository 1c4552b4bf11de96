namespace CyviNo.Configuration
{
    /// <summary>
    /// One setting: its argument (the name it is stored under), its texts, its level, and its
    /// value as the text a provider stores.
    /// </summary>
    public abstract class SettingsItemBase
    {
        #region Public Members

        public string Argument { get; private set; }
        public string Title { get; private set; }
        public string Description { get; private set; }
        public string Category { get; private set; }
        public SettingLevelType Level { get; private set; }
        public abstract string ValueString { get; set; }

        #endregion

        #region Constructor

        protected SettingsItemBase(string argument, string title, string description, string category, SettingLevelType level)
        {
            Argument = argument;
            Title = title;
            Description = description;
            Category = category;
            Level = level;
        }

        #endregion
    }
}
