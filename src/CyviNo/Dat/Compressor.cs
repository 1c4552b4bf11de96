/*
 * Decompresses a file in the LZMA-alone layout with SharpCompress. It reads the 13 header bytes,
 * then streams the rest of the input into a new file.
 */
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace CyviNo.Dat
{
    public static class Compressor
    {
        /// <summary>
        /// Decompresses an LZMA file (5 property bytes, the 8-byte little-endian size, the data)
        /// into destination, creating its folder.
        /// </summary>
        public static void CopyFileDecompress(string source, string destination)
        {
            using (FileStream input = System.IO.File.OpenRead(source))
            {
                byte[] properties = new byte[5];
                byte[] size = new byte[8];
                input.Read(properties, 0, 5);
                input.Read(size, 0, 8);
                // BitConverter reads in machine byte order, which matches the little-endian size
                // on little-endian hosts.
                long outputSize = System.BitConverter.ToInt64(size, 0);
                // GetFullPath is needed because a bare file name has an empty directory name, and
                // CreateDirectory would reject that.
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
                // The compressed length is what remains after the header. For example, a
                // 1,000-byte file gives 987.
                using (LzmaStream lzma = new LzmaStream(properties, input, input.Length - input.Position, outputSize))
                using (FileStream output = System.IO.File.Create(destination))
                {
                    lzma.CopyTo(output);
                }
            }
        }
    }
}
