namespace CyviNo.Updater
{
    /// <summary>
    /// The one place the updater's settings are held, loaded from the registry on first use.
    /// </summary>
    public class UpdateManager
    {
        #region Public Members

        public static UpdateManager Instance { get; } = new UpdateManager();
        public UpdaterSettings Settings { get; private set; }

        #endregion

        #region Constructor

        private UpdateManager()
        {
            Settings = new UpdaterSettings();
        }

        #endregion
    }
}
