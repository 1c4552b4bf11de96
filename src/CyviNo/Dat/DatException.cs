using System;

namespace CyviNo.Dat
{
    /// <summary>
    /// A failure reading a driver repository or its UDB.
    /// </summary>
    public class DatException : Exception
    {
        public DatException(string message) : base(message) { }
        public DatException(string message, Exception innerException) : base(message, innerException) { }
    }
}
