// Stand-in for Oracle.ManagedDataAccess.Client (no build for net48 is served, and no Oracle
// database runs here): only the members that MicroFlow calls. Open always fails, saying that no
// Oracle database is there, so that the callers' own error paths run.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType
    {
        Clob
    }

    public class OracleConnection : DbConnection
    {
        private ConnectionState _state = ConnectionState.Closed;

        public OracleConnection() { }

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        public override string Database => string.Empty;
        public override string DataSource => string.Empty;
        public override string ServerVersion => string.Empty;
        public override ConnectionState State => _state;

        public override void Open()
        {
            throw new InvalidOperationException("Nenhum banco de dados Oracle disponível nesta máquina (stand-in de Oracle.ManagedDataAccess).");
        }

        public override void Close()
        {
            _state = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new InvalidOperationException("Conexão Oracle fechada.");
        }

        protected override DbCommand CreateDbCommand()
        {
            // CreateCommand therefore throws NotSupportedException here. The library's
            // OracleConnection returns a new OracleCommand instead.
            throw new NotSupportedException();
        }
    }

    public class OracleParameter
    {
        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public OracleParameter(string parameterName, OracleDbType type, int size)
        {
            ParameterName = parameterName;
            OracleDbType = type;
            Size = size;
        }

        public string ParameterName { get; set; }
        public OracleDbType OracleDbType { get; set; }
        public int Size { get; set; }
        public ParameterDirection Direction { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// Unlike the library's OracleCommand, this class does not derive from DbCommand and keeps its
    /// parameters in a plain list. ExecuteScalar and ExecuteReader throw without looking at
    /// Connection.
    /// </summary>
    public class OracleCommand
    {
        public string CommandText { get; set; }
        public OracleConnection Connection { get; set; }
        public int CommandTimeout { get; set; }
        public bool BindByName { get; set; }
        public List<OracleParameter> Parameters { get; } = new List<OracleParameter>();

        public object ExecuteScalar()
        {
            throw ConnectionClosed();
        }

        public OracleDataReader ExecuteReader()
        {
            throw ConnectionClosed();
        }

        internal static InvalidOperationException ConnectionClosed()
        {
            return new InvalidOperationException("Conexão Oracle fechada.");
        }
    }

    public class OracleDataReader : IDisposable
    {
        public int FieldCount => 0;
        public object this[int i] => throw OracleCommand.ConnectionClosed();
        public object this[string name] => throw OracleCommand.ConnectionClosed();
        public string GetName(int i) => throw OracleCommand.ConnectionClosed();
        public bool Read() => false;
        public void Dispose() { }
    }

    public class OracleDataAdapter
    {
        /// <summary>
        /// The command is ignored, while the library's adapter takes it as its SelectCommand. Fill
        /// always throws.
        /// </summary>
        public OracleDataAdapter(OracleCommand command) { }

        public int Fill(DataSet dataSet)
        {
            throw OracleCommand.ConnectionClosed();
        }
    }
}
