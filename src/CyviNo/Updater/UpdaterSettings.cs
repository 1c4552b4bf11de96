/*
 * Updater settings. UpdaterSettings exposes typed properties over the items declared in
 * UpdaterSettingsResource, and its static constructor links the class to UpdaterSettingsProvider,
 * which keeps them under a registry key. The two host methods turn the mirror names held in
 * settings into base URLs. They accept the named mirrors or a custom https value on the
 * updates.example domain, and otherwise fall back to the usa host. SetLastUpdate records the check
 * time, optionally with a status, and then saves.
 */
using CyviNo.Configuration;
using System;

namespace CyviNo.Updater
{
    #region UpdaterSettings

    public class UpdaterSettings : SettingsCollectionBase<UpdaterSettingsResource>, IUpdaterSettings
    {
        static UpdaterSettings()
        {
            // Registered before the first instance loads its saved values.
            SettingsProviderFactory.RegisterSettingsProvider(typeof(UpdaterSettings), typeof(UpdaterSettingsProvider));
        }

        public UpdaterSettings()
        {

        }

        /// <summary>
        /// Each property reads and writes the Value of one resource item directly. The setters do
        /// not call Save themselves; SetLastUpdate does.
        /// </summary>
        public string ServicesHost
        {
            get { return CollectionResource.ServiceHostSetting.Value; }
            set { CollectionResource.ServiceHostSetting.Value = value; }
        }

        public string Mirror
        {
            get { return CollectionResource.MirrorSetting.Value; }
            set { CollectionResource.MirrorSetting.Value = value; }
        }

        public string InfoMirror
        {
            get { return CollectionResource.InfoMirrorSetting.Value; }
            set { CollectionResource.InfoMirrorSetting.Value = value; }
        }

        public DateTime LastCheckForUpdate
        {
            get { return CollectionResource.LastCheckForUpdateSetting.Value; }
            set { CollectionResource.LastCheckForUpdateSetting.Value = value; }
        }

        public LastUpdateStatus LastUpdateStatus
        {
            get { return CollectionResource.LastUpdateStatusSetting.Value; }
            set { CollectionResource.LastUpdateStatusSetting.Value = value; }
        }

        public string UpdaterPath
        {
            get { return CollectionResource.UpdaterPathSetting.Value; }
            set { CollectionResource.UpdaterPathSetting.Value = value; }
        }

        /// <summary>
        /// A null or empty Mirror returns an empty string, not a default host. Matching is
        /// case-sensitive, so "usa" maps to the US host but "USA" drops to default. There the https
        /// test also fails, so it still yields the US host.
        /// </summary>
        public string GetDownloadHostURL()
        {
            string mirrorHost = string.Empty;
            string mirror = this.Mirror;
            if (!string.IsNullOrEmpty(mirror))
            {
                switch (mirror)
                {
                    case "nonusa":
                        mirrorHost = "http://s3.updates.example";
                        break;
                    case "usa":
                        mirrorHost = "http://s3us.updates.example";
                        break;
                    default:
                    {
                        if (mirror.StartsWith("https") && mirror.EndsWith("updates.example"))
                        {
                            mirrorHost = this.Mirror;
                        }
                        else
                        {
                            mirrorHost = "http://s3us.updates.example";
                        }
                    }
                        break;
                }
            }
            return mirrorHost;
        }

        public string GetInfoHostURL()
        {
            var mirrorHost = string.Empty;
            // Lowercasing first makes the named mirrors and the https test case-insensitive here,
            // unlike GetDownloadHostURL. There is no empty check, so an empty InfoMirror reaches
            // default and yields the US host.
            var mirror = this.InfoMirror.ToLower();
            switch (mirror)
            {
                case "nonusa":
                    mirrorHost = "http://s3.updates.example";
                    break;
                // testzone is a named mirror only for the info host. GetDownloadHostURL sends the
                // same value to its default branch, which gives the US host.
                case "testzone":
                    mirrorHost = "http://s3testzone.updates.example";
                    break;
                case "usa":
                    mirrorHost = "http://s3us.updates.example";
                    break;
                default:
                {
                    if (mirror.StartsWith("https") && mirror.EndsWith("updates.example"))
                    {
                        mirrorHost = InfoMirror;
                    }
                    else
                    {
                        mirrorHost = "http://s3us.updates.example";
                    }
                }
                    break;
            }
            return mirrorHost;
        }

        public void SetLastUpdate(DateTime dateTime)
        {
            LastCheckForUpdate = dateTime;
            Save();
        }

        /// <summary>
        /// Sets both status and time before a single Save, so they are written together.
        /// </summary>
        public void SetLastUpdate(DateTime dateTime, LastUpdateStatus status)
        {
            LastUpdateStatus = status;
            LastCheckForUpdate = dateTime;
            Save();
        }
    }

    #endregion

    #region UpdaterSettingsProvider

    public class UpdaterSettingsProvider : RegistrySettingsProviderBase, ISettingsProvider
    {
        /// <summary>
        /// Passes the registry key path under which RegistrySettingsProviderBase keeps these
        /// settings.
        /// </summary>
        public UpdaterSettingsProvider()
            : base(@"SOFTWARE\CyviNo\CALVENIX\Updater")
        {
        }
    }


    public class UpdaterSettingsResource : SettingsResource
    {
        #region Constructor
        /// <summary>
        /// Both mirror names default to usa, so with nothing saved both host methods return the US
        /// host. The last check time defaults to DateTime.MinValue and the status to None.
        /// </summary>
        public UpdaterSettingsResource()
        {
            // This is the only item here with the Public and Display flags. The other five have
            // Saveable alone or None.
            MirrorSetting = new SettingsItemString("mirror", "Download Mirror", "Download location of the file.",
                                                    SettingCategory.Download, "usa",
                                                    Configuration.SettingLevelType.Public |
                                                    Configuration.SettingLevelType.Display |
                                                    Configuration.SettingLevelType.Saveable |
                                                    Configuration.SettingLevelType.DisplayLiveOnly);

            Add(MirrorSetting);

            ServiceHostSetting = new SettingsItemString("serviceshost", "UIUSD Services",
                                                        "URL of our web services.", SettingCategory.Download,
                                                        "https://services.updates.example",
                                                        Configuration.SettingLevelType.Saveable);
            Add(ServiceHostSetting);

            InfoMirrorSetting = new SettingsItemString("infomirror", "Updater Info Mirror", "Url of download information.",
                                                        SettingCategory.Download, "usa",
                                                        Configuration.SettingLevelType.Saveable);

            Add(InfoMirrorSetting);

            LastCheckForUpdateSetting = new SettingsItemDateTime("LastUpdate", "Last Date Check For Update",
                                                        "Last time the UIUSD checked for updates",
                                                        SettingCategory.Updates, DateTime.MinValue,
                                                        Configuration.SettingLevelType.None);

            Add(LastCheckForUpdateSetting);

            LastUpdateStatusSetting = new SettingsItemEnum<LastUpdateStatus>("LastUpdateStatus",
                                                                             "Last Update Status",
                                                                             "The last status for the updater",
                                                                             SettingCategory.Updates,
                                                                             LastUpdateStatus.None,
                                                                             Configuration.SettingLevelType.None);
            Add(LastUpdateStatusSetting);


            // The updater path defaults to an empty string.
            UpdaterPathSetting = new SettingsItemString("UpdaterPath", "Updater File Path", "The updater run path.",
                                           "Updater", string.Empty, string.Empty, Configuration.SettingLevelType.None);
            Add(UpdaterPathSetting);
        }
        #endregion

        #region Items
        /// <summary>
        /// UpdaterSettings reaches each item through these properties on CollectionResource.
        /// </summary>
        public SettingsItemString ServiceHostSetting { get; set; }
        public SettingsItemString InfoMirrorSetting { get; set; }
        public SettingsItemString MirrorSetting { get; set; }
        public SettingsItemDateTime LastCheckForUpdateSetting { get; set; }
        public SettingsItemEnum<LastUpdateStatus> LastUpdateStatusSetting { get; set; }
        public SettingsItemString UpdaterPathSetting { get; set; }
        
        #endregion
    };
    #endregion
}
