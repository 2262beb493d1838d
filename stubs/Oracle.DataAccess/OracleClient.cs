// Stand-in for Oracle ODP.NET (Oracle.DataAccess.Client), which these machines lack: only the
// types and members that TIFQueueProcessor calls, each call handed on to PostgreSQL through Npgsql.
// As in ODP.NET, parameters bind by position; a StoredProcedure command "PKG.Name" runs as
// SELECT PKG.Name(p0, p1, ...) and its ReturnValue parameter gets the result. Commands join the
// connection's open transaction.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace Oracle.DataAccess.Client
{
    /// <summary>Each member stands for the PostgreSQL type that it is bound as.</summary>
    public enum OracleDbType
    {
        Date = NpgsqlDbType.Timestamp,
        Int32 = NpgsqlDbType.Integer,
        Varchar2 = NpgsqlDbType.Varchar
    }

    public class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Connection;
        internal NpgsqlTransaction Transaction;

        public OracleConnection(string connectionString)
        {
            Connection = new NpgsqlConnection(connectionString);
        }

        public void Open() => Connection.Open();

        public OracleTransaction BeginTransaction() => new OracleTransaction(this);

        public void Close() => Connection.Close();

        public void Dispose() => Connection.Dispose();
    }

    public class OracleTransaction : IDisposable
    {
        private readonly OracleConnection mConnection;

        internal OracleTransaction(OracleConnection connection)
        {
            mConnection = connection;
            connection.Transaction = connection.Connection.BeginTransaction();
        }

        public void Commit() => mConnection.Transaction.Commit();

        public void Rollback() => mConnection.Transaction.Rollback();

        public void Dispose()
        {
            mConnection.Transaction.Dispose();
            mConnection.Transaction = null;
        }
    }

    public class OracleParameter
    {
        public string ParameterName { get; set; }
        public OracleDbType OracleDbType { get; set; }
        public ParameterDirection Direction { get; set; }
        public object Value { get; set; }
    }

    public class OracleParameterCollection : List<OracleParameter>
    {
        /// <summary>
        /// An unknown name gives null here, whereas ODP.NET throws IndexOutOfRangeException.
        /// </summary>
        public OracleParameter this[string name] => Find(p => p.ParameterName == name);

        public OracleParameter Add(string name, OracleDbType dbType, ParameterDirection direction) => Add(name, dbType, null, direction);

        // The size is taken for ODP.NET's signature; PostgreSQL's text needs none.
        public OracleParameter Add(string name, OracleDbType dbType, int size, object value, ParameterDirection direction) => Add(name, dbType, value, direction);

        public OracleParameter Add(string name, OracleDbType dbType, object value, ParameterDirection direction)
        {
            var parameter = new OracleParameter { ParameterName = name, OracleDbType = dbType, Value = value, Direction = direction };
            Add(parameter);
            return parameter;
        }
    }

    public class OracleCommand : IDisposable
    {
        private readonly OracleConnection mConnection;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            mConnection = connection;
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        internal NpgsqlCommand CreateNpgsqlCommand()
        {
            // Output parameters are sent as inputs and never filled afterwards, whereas ODP.NET
            // writes their values back.
            var inputs = Parameters.Where(p => p.Direction != ParameterDirection.ReturnValue).ToList();
            string sql = CommandType == CommandType.StoredProcedure
                ? "SELECT " + CommandText + "(" + String.Join(", ", inputs.Select((p, i) => "@p" + i)) + ")"
                : CommandText;
            var cmd = new NpgsqlCommand(sql, mConnection.Connection, mConnection.Transaction);
            for (int i = 0; i < inputs.Count; i++)
                cmd.Parameters.Add(new NpgsqlParameter("p" + i, (NpgsqlDbType)inputs[i].OracleDbType) { Value = inputs[i].Value ?? DBNull.Value });
            return cmd;
        }

        public int ExecuteNonQuery()
        {
            using (var cmd = CreateNpgsqlCommand())
            {
                object result = cmd.ExecuteScalar();
                foreach (var p in Parameters.Where(p => p.Direction == ParameterDirection.ReturnValue))
                    p.Value = result;
                // The result is always -1, even for INSERT, UPDATE or DELETE text, where ODP.NET
                // returns the number of rows affected.
                return -1;
            }
        }

        public void Dispose()
        {
        }
    }

    public class OracleDataAdapter : IDisposable
    {
        private readonly OracleCommand mCommand;

        public OracleDataAdapter(OracleCommand command)
        {
            mCommand = command;
        }

        public int Fill(DataTable table)
        {
            using (var cmd = mCommand.CreateNpgsqlCommand())
            using (var adapter = new NpgsqlDataAdapter(cmd))
                return adapter.Fill(table);
        }

        public void Dispose()
        {
        }
    }
}
