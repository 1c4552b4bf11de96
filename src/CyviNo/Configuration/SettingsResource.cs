/*
 * A concrete, empty subclass that lets SettingsResourceBase be created.
 */
namespace CyviNo.Configuration
{
    public class SettingsResource : SettingsResourceBase
    {
        #region public

        public SettingsResource() { }

        #endregion
    }
}
