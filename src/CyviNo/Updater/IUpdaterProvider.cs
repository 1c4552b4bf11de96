/*
 * Updater back end whose stages each act on the same resource object, with UpdateProgress carrying
 * progress events to subscribers.
 */
using System;

namespace CyviNo.Updater
{
    public interface IUpdaterProvider
    {
        void InitResource(UpdaterResourceBase resource);
        void CheckForUpdates(UpdaterResourceBase resource);
        void DownloadUpdateFiles(UpdaterResourceBase resource);
        void ApplyUpdates(UpdaterResourceBase resource);
        void CleanUp(UpdaterResourceBase resource);
        event EventHandler<UpdaterArgs> UpdateProgress;
    }
}
