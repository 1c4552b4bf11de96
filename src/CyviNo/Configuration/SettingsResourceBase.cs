/*
 * A dictionary of setting items keyed by each item's Argument. Add(item) uses that key, so adding
 * a second item with the same Argument throws ArgumentException.
 */
using System.Collections.Generic;

namespace CyviNo.Configuration
{
    public abstract class SettingsResourceBase : Dictionary<string, SettingsItemBase>, IConfigurationResource
    {
        #region public

        public SettingsResourceBase() { }
        public void Add(SettingsItemBase value)
        {
            Add(value.Argument, value);
        }

        #endregion

    }
}
