/*
 * Coder that reads inStream and writes outStream, given sizes and a progress callback.
 */
using System.IO;
using System;

namespace SevenZip
{
    public interface ICoder
    {
        void Code(Stream inStream, Stream outStream,
            Int64 inSize, Int64 outSize, ICodeProgress progress);
    }
}
