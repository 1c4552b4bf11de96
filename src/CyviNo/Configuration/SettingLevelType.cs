using System;

namespace CyviNo.Configuration
{
    /// <summary>
    /// Where a setting is shown and how it is kept; values combine with bitwise OR.
    /// </summary>
    [Flags]
    public enum SettingLevelType
    {
        None = 0,
        Public = 1,
        Display = 2,
        Saveable = 4,
        DisplayLiveOnly = 8
    }
}
