// Stand-in for the System.Data.SqlClient members that the data access calls, with SQL Server
// behind them: a command's batch runs in TSqlBatch against the in-memory EWS tables. As in
// SqlClient, a parameter whose Value is null is not sent.
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Data
{
    public enum SqlDbType
    {
        NVarChar
    }
}

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        internal bool IsOpen { get; private set; }

        public void Open()
        {
            if (string.IsNullOrEmpty(ConnectionString)) throw new InvalidOperationException("The ConnectionString property has not been initialized.");
            // Open only sets a flag here. SqlClient connects to the server and throws SqlException
            // when it cannot reach the server or log in.
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class SqlParameter
    {
        public string ParameterName { get; set; }
        public SqlDbType SqlDbType { get; set; }
        public int Size { get; set; }
        public object Value { get; set; }
    }

    public class SqlParameterCollection
    {
        private readonly List<SqlParameter> _parameters = new List<SqlParameter>();

        public SqlParameter this[string parameterName] => _parameters.FirstOrDefault(p => p.ParameterName == parameterName)
            ?? throw new IndexOutOfRangeException($"An SqlParameter with ParameterName '{parameterName}' is not contained by this SqlParameterCollection.");

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            var parameter = new SqlParameter { ParameterName = parameterName, Value = value };
            _parameters.Add(parameter);
            return parameter;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            var parameter = new SqlParameter { ParameterName = parameterName, SqlDbType = sqlDbType, Size = size };
            _parameters.Add(parameter);
            return parameter;
        }

        internal Dictionary<string, object> Sent()
        {
            return _parameters.Where(p => p.Value != null)
                .ToDictionary(p => p.ParameterName, p => p.Value is DBNull ? null : p.Value, StringComparer.OrdinalIgnoreCase);
        }
    }

    public class SqlCommand : IDisposable
    {
        public SqlCommand(string commandText, SqlConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; }

        public SqlConnection Connection { get; }

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public void Dispose()
        {
        }

        /// <summary>
        /// Runs the batch and returns the number of rows it inserted.
        /// </summary>
        public int ExecuteNonQuery()
        {
            if (Connection == null || !Connection.IsOpen) throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection.");
            // A batch that runs no INSERT returns 0 here. SqlClient returns -1 when no statement
            // reported rows affected.
            return new TSqlBatch(CommandText, Parameters.Sent()).Execute();
        }
    }
}
