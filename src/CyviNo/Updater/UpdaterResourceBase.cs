namespace CyviNo.Updater
{
    /// <summary>
    /// The state an updater carries from one step to the next.
    /// </summary>
    public class UpdaterResourceBase
    {
    }
}
