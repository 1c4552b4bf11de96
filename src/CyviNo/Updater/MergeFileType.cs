
/*
 * Kinds of merged item: driver or exe content, each as a file or a Udb.
 */
namespace CyviNo.Updater
{
    public enum MergeFileType
    {
        DriverFile,
        DriverUdb,
        ExeFile,
        ExeUdb
    }
}
