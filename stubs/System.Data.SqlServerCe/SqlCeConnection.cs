// Stand-in for System.Data.SqlServerCe (SQL Server Compact 4.0), which has no Linux build: only
// the members the project calls, handing on to SQLite through Mono.Data.Sqlite. A database here is
// a SQLite file. The connection string is read as SQL Server Compact's ("Data Source='file';
// Password='...'; Encrypt = TRUE"): Data Source names the file, which must exist; Password and
// Encrypt are ignored, since SQLite has neither.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        internal SqliteConnection Connection { get; private set; }

        public SqlCeConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            Connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = (string)builder["Data Source"],
                FailIfMissing = true,
            }.ConnectionString);
        }

        public void Open()
        {
            Connection.Open();
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(Connection.CreateCommand());
        }

        public void Close()
        {
            Connection.Close();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
