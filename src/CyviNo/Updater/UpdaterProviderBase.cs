using System;
using System.IO;

namespace CyviNo.Updater
{
    /// <summary>
    /// An updater whose steps do nothing until a derived class overrides them, with the progress
    /// event and file moving that the steps share.
    /// </summary>
    public class UpdaterProviderBase : IUpdaterProvider
    {
        #region Events

        public event EventHandler<UpdaterArgs> UpdateProgress;

        #endregion

        #region Steps

        public virtual void InitResource(UpdaterResourceBase resource) { }
        public virtual void CheckForUpdates(UpdaterResourceBase resource) { }
        public virtual void DownloadUpdateFiles(UpdaterResourceBase resource) { }
        public virtual void ApplyUpdates(UpdaterResourceBase resource) { }
        public virtual void CleanUp(UpdaterResourceBase resource) { }

        #endregion

        #region Protected

        protected void OnUpdateProgress(UpdaterSteps step, double percent, string message)
        {
            UpdateProgress?.Invoke(this, new UpdaterArgs(step, percent, message));
        }

        /// <summary>
        /// Moves source to target, making the target's folder and replacing a file already there.
        /// </summary>
        protected void TryMoveFile(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(source, target);
        }

        #endregion
    }
}
