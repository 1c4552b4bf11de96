// Stand-in for System.Data.SqlServerCe.SqlCeDataReader: see SqlCeConnection.cs. Values come back
// typed by the column's declared type: int as Int32, bigint as Int64, bit as Boolean, nvarchar as
// String.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;

        internal SqlCeDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read()
        {
            return reader.Read();
        }

        public object GetValue(int ordinal)
        {
            return reader.GetValue(ordinal);
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
