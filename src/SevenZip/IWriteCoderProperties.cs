/*
 * Writes a coder's current properties onto the given output stream.
 */
using System.IO;

namespace SevenZip
{
    public interface IWriteCoderProperties
    {
        void WriteCoderProperties(Stream outStream);
    }
}
