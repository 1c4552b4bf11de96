namespace CyviNo.Configuration
{
    /// <summary>
    /// Category names that settings are grouped under.
    /// </summary>
    public static class SettingCategory
    {
        public const string Download = "Download";
        public const string Updates = "Updates";
    }
}
