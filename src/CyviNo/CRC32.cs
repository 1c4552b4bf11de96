/*
 * Computes a file's CRC-32 with a byte-indexed lookup table that is built once when the type
 * initializes.
 */
using System.IO;

namespace CyviNo
{
    /// <summary>
    /// The standard CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320), as zip and SFV use it.
    /// </summary>
    public static class CRC32
    {
        #region Fields

        /// <summary>
        /// There is one entry for each byte value, 0 to 255.
        /// </summary>
        private static readonly uint[] TABLE = CreateTable();

        #endregion

        #region Public

        public static uint GetFileCrc(string path)
        {
            // The register starts at all ones and is inverted on return. An empty file therefore
            // leaves 0xFFFFFFFF, which gives 0.
            uint crc = 0xFFFFFFFF;
            byte[] buffer = new byte[81920];
            using (FileStream stream = System.IO.File.OpenRead(path))
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        // The low byte of the register, XORed with the input byte, picks the table
                        // entry, and the register shifts right by 8.
                        crc = TABLE[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                    }
                }
            }
            return ~crc;
        }

        #endregion

        #region Private

        private static uint[] CreateTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Each entry is the byte value run through eight single-bit steps of the reflected
                // polynomial. Entry 0 stays 0.
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        #endregion
    }
}
