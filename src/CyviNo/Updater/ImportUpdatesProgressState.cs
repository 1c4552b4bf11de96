
/*
 * Stages of importing updates, starting from Idle, used to report progress.
 */
namespace CyviNo.Updater
{
    public enum ImportUpdatesProgressState
    {
        Idle,
        ScanningRepository,
        ExtractingFiles,
        MergingUdb,
        MergingFiles,
        CleaningUp
    }
}
