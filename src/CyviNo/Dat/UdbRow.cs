namespace CyviNo.Dat
{
    /// <summary>
    /// One compressed file of a repository as a UDB lists it.
    /// </summary>
    public class UdbRow
    {
        public string PathFromRepositoryRoot { get; set; }
        public long CompressedFileLength { get; set; }
        public long CompressedCrc { get; set; }
    }
}
