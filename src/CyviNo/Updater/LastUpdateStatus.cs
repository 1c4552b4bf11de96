namespace CyviNo.Updater
{
    /// <summary>
    /// The outcome of the updater's last run; None until one is recorded.
    /// </summary>
    public enum LastUpdateStatus
    {
        None
    }
}
