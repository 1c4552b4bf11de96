/*
 * Checks that AzureStream and AzureFileStream pass every byte through unchanged while raising
 * ProgressChanged. The handlers add up the chunk sizes and keep the latest running total and
 * expected size, and the asserts require each of these to equal the data length once copying ends.
 */
using System.IO;
using CyviNo.Azure;
using Xunit;

namespace CyviNo.Tests.Azure
{
    public class AzureStreamTests
    {
        private static byte[] Data(int length)
        {
            byte[] data = new byte[length];
            new System.Random(length).NextBytes(data);
            return data;
        }

        [Fact]
        public void AzureStreamCopiesWholeAndReportsEveryByte()
        {
            // 300000 bytes is more than Stream.CopyTo's default 81920-byte buffer, so the copy
            // takes four reads (3 × 81920 + 54240) and the event has to add up several chunks.
            byte[] data = Data(300000);
            MemoryStream target = new MemoryStream();
            long reported = 0, lastTotal = 0, expected = 0;
            using (AzureStream stream = new AzureStream(new MemoryStream(data)))
            {
                // chunk is added up, total is the running count from the last report, and
                // bytesTotal is the size the stream expects.
                stream.ProgressChanged += (chunk, total, bytesTotal, elapsed) => { reported += chunk; lastTotal = total; expected = bytesTotal; };
                stream.CopyTo(target);
            }

            Assert.Equal(data, target.ToArray());
            Assert.Equal(data.Length, reported);
            Assert.Equal(data.Length, lastTotal);
            Assert.Equal(data.Length, expected);
        }

        [Fact]
        public void AzureFileStreamWritesAndReadsAFileWhole()
        {
            byte[] data = Data(200000);
            using (TempFolder folder = new TempFolder())
            {
                string path = folder.File("copy.bin");
                long written = 0;
                using (AzureFileStream stream = new AzureFileStream(path, FileMode.Create, FileAccess.Write, data.Length))
                {
                    stream.ProgressChanged += (chunk, total, bytesTotal, elapsed) => written += chunk;
                    new MemoryStream(data).CopyTo(stream);
                }
                MemoryStream read = new MemoryStream();
                long readReported = 0;
                using (AzureFileStream stream = new AzureFileStream(path, FileMode.Open, FileAccess.Read, data.Length))
                {
                    stream.ProgressChanged += (chunk, total, bytesTotal, elapsed) => readReported += chunk;
                    // A buffer as large as the file lets a single read take the whole file.
                    stream.CopyTo(read, data.Length);
                }

                Assert.Equal(data, File.ReadAllBytes(path));
                Assert.Equal(data.Length, written);
                Assert.Equal(data, read.ToArray());
                Assert.Equal(data.Length, readReported);
            }
        }
    }
}
