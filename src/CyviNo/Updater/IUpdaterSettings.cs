/*
 * Host and mirror addresses that the updater reads and can change.
 */
namespace CyviNo.Updater
{
    public interface IUpdaterSettings
    {
        string ServicesHost { get; set; }
        string Mirror { get; set; }
        string InfoMirror { get; set; }
    }
}
