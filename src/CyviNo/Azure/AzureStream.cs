/*
 * Wraps another stream and passes calls through to it. After each Read and Write it raises
 * ProgressChanged with the chunk size, the running total, the expected total and the time since
 * construction. The expected total is the wrapped stream's Length at construction, and SetLength
 * changes only that figure. Disposing the wrapper also disposes the wrapped stream, so the wrapper
 * owns it.
 */
using System.Diagnostics;
using System.IO;

namespace CyviNo.Azure
{
    public class AzureStream : Stream
    {
        #region Fields

        private Stream stream;
        private long bytesTransferredTotal;
        private long bytesTotal;
        private Stopwatch stopwatch;

        #endregion

        #region Events

        public event Delegates.AzureStreamProgressReportDelegate ProgressChanged;

        #endregion

        #region Public Memebers

        public override bool CanRead
        {
            get
            {
                return stream.CanRead;
            }
        }
        public override bool CanSeek
        {
            get
            {
                return stream.CanSeek;
            }
        }
        public override bool CanWrite
        {
            get
            {
                return stream.CanWrite;
            }
        }
        public override void Flush()
        {
            stream.Flush();
        }
        public override void Close()
        {
            stream.Close();
        }
        public override long Length
        {
            get
            {
                return stream.Length;
            }
        }
        public override long Position
        {
            get
            {
                return stream.Position;
            }
            set
            {
                stream.Position = value;
            }
        }

        #endregion

        #region Constructor

        public AzureStream(Stream file)
        {
            stream = file;
            bytesTransferredTotal = 0;
            // Reading Length throws on streams that cannot seek, so such streams cannot be
            // wrapped.
            bytesTotal = file.Length;
            stopwatch = new Stopwatch();
            stopwatch.Start();
        }

        #endregion

        #region Members

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = stream.Read(buffer, offset, count);
            bytesTransferredTotal += read;
            if (ProgressChanged != null)
            {
                ProgressChanged(read, bytesTransferredTotal, bytesTotal, stopwatch.Elapsed);
            }
            return read;
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            return stream.Seek(offset, origin);
        }
        /// <summary>
        /// Changes only the reported total. The wrapped stream keeps its size.
        /// </summary>
        public override void SetLength(long value)
        {
            bytesTotal = value;
        }
        /// <summary>
        /// The data is written first and counted afterwards, so a write that throws is never
        /// counted or reported.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
            bytesTransferredTotal += count;
            if (ProgressChanged != null)
            {
                ProgressChanged(count, bytesTransferredTotal, bytesTotal, stopwatch.Elapsed);
            }
        }
        /// <summary>
        /// The wrapped stream is disposed here, so callers must not keep using it afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            stream.Dispose();
            stopwatch.Stop();
            base.Dispose(disposing);
        }

        #endregion
    }
}
