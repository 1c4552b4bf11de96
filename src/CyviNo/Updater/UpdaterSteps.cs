
/*
 * Updater stages numbered from zero in declaration order: the self-updater comes first, then
 * checking, downloading and installing driver and software updates.
 */
namespace CyviNo.Updater
{
    public enum UpdaterSteps
    {
        CheckingForSelfUpdater = 0,
        DownloadingSelfUpdater,
        InstallingSelfUpdater,
        Restarting,
        CheckingForDriverUpdates,
        CheckingForSoftwareUpdates,
        DownloadingDriverUpdates,
        DownloadingSoftwareUpdates,
        InstallingDriverUpdates,
        InstallingSoftwareUpdates
    }
}
