/*
 * Extends FileStream so that every Read or Write raises ProgressChanged with the chunk size, the
 * running byte count, the expected total given at construction and the time since construction.
 * Callers attach a handler, then let a transfer API read or write through the stream. The count
 * only grows; seeking does not reset it.
 */
using CyviNo.Delegates;
using System.Diagnostics;
using System.IO;

namespace CyviNo.Azure
{
    public class AzureFileStream : FileStream
    {
        #region Events

        // File
        public event AzureStreamProgressReportDelegate ProgressChanged;

        #endregion

        #region Destructor

        /// <summary>
        /// Stops the timer that was started in the constructor before the base class releases the
        /// file.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (Stopwatch != null)
            {
                Stopwatch.Stop();
            }
            base.Dispose(disposing);
        }


        #endregion

        #region Properties

        public long BytesTransferred { get; private set; }
        public long BytesTotal { get; private set; }
        public Stopwatch Stopwatch { get; private set; }

        #endregion

        #region Constructor

        public AzureFileStream(string path, FileMode mode, FileAccess access, long length) : base(path, mode, access)
        {
            // When writing, sizes the file to the expected length up front, so BytesTotal and the
            // file length agree before any data moves. A read-only stream cannot be sized.
            if (CanWrite)
            {
                SetLength(length);
            }
            // Set even for a read-only stream, where it is the caller's figure and is never
            // checked against the real file length.
            BytesTotal = length;
            Stopwatch = new Stopwatch();
            Stopwatch.Start();
        }

        #endregion

        #region Members

        public override int Read(byte[] array, int offset, int count)
        {
            int read = base.Read(array, offset, count);
            // At end of file base.Read returns 0; progress is still reported, with a chunk of 0
            // and an unchanged total.
            BytesTransferred += read;
            ReportProgress(read, BytesTransferred, BytesTotal, Stopwatch.Elapsed);
            return read;
        }

        public override void Write(byte[] array, int offset, int count)
        {
            // The bytes are counted and reported before base.Write runs, so if the write throws,
            // the handler has already seen them as transferred.
            BytesTransferred += count;
            ReportProgress(count, BytesTransferred, BytesTotal, Stopwatch.Elapsed);
            base.Write(array, offset, count);
        }

        #endregion

        #region Private

        private void ReportProgress(long bytesTransferred, long bytesTransferredTotal, long bytesTotal, System.TimeSpan elapsed)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(bytesTransferred, bytesTransferredTotal, bytesTotal, elapsed);
            }
        }

        #endregion
    }
}
