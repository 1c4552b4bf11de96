// Stand-in for System.Data.SqlServerCe.SqlCeCommand: see SqlCeConnection.cs.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand command;

        /// <summary>
        /// Internal here, whereas the public class has public constructors; commands come only from
        /// SqlCeConnection.CreateCommand.
        /// </summary>
        internal SqlCeCommand(SqliteCommand command)
        {
            this.command = command;
            Parameters = new SqlCeParameterCollection(command.Parameters);
        }

        public CommandType CommandType
        {
            get { return command.CommandType; }
            set { command.CommandType = value; }
        }

        public string CommandText
        {
            get { return command.CommandText; }
            set { command.CommandText = value; }
        }

        public SqlCeParameterCollection Parameters { get; private set; }

        public object ExecuteScalar()
        {
            return command.ExecuteScalar();
        }

        public SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader(command.ExecuteReader());
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public sealed class SqlCeParameterCollection
    {
        private readonly SqliteParameterCollection parameters;

        internal SqlCeParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// Returns nothing here; the public method returns the added SqlCeParameter.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            parameters.AddWithValue(parameterName, value);
        }
    }
}
