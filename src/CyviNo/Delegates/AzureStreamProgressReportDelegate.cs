namespace CyviNo.Delegates
{
    /// <summary>
    /// Reports one transferred chunk with its size, the running total, the expected total and the
    /// time since the transfer started.
    /// </summary>
    public delegate void AzureStreamProgressReportDelegate(long bytesTransferred, long bytesTransferredTotal, long bytesTotal, System.TimeSpan elapsed);
}
