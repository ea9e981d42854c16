using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using System.Data;


namespace torrelio.MicroFlow.Data.Oracle
{
    /// <summary>
    /// Like SQLHelper, it holds a single connection that is opened in the constructor, but it has
    /// no transaction support.
    /// </summary>
    public class OracleHelper
    {
        #region Properties
        private readonly OracleConnection _connection = new OracleConnection();
        private static OracleHelper instance;
        #endregion Properties

        /// <summary>
        /// Carrega o helper (classe singleton para acessar os dados do Oracle).
        /// </summary>
        /// <param name="connectionString">Recebe a string de conexao para abrir o banco de dados.</param>
        public OracleHelper(string connectionString)
        {
            try
            {
                OpenConnection(connectionString);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Select registers DataSet.
        /// </summary>
        /// <returns>The registers.</returns>
        /// <param name="commandText">Command Text.</param>
        /// <param name="parameters">Parameters.</param>
        public DataSet SelectRegisters(string commandText, IEnumerable<OracleParameter> parameters)
        {
            var sqlCommand = new OracleCommand
            {
                CommandText = commandText,
                Connection = _connection,
                CommandTimeout = 60000 // Aumentou o tempo de acesso para não da problema em carga massiva 
            };
            
            // Parameters are matched by name rather than by position, so the order of the list
            // does not matter here.
            sqlCommand.BindByName = true;

            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    sqlCommand.Parameters.Add(parameter);
                }
            }

            OracleDataAdapter da = new OracleDataAdapter(sqlCommand);
            DataSet ds = new DataSet();
            da.Fill(ds);

            return ds;
        }

        /// <summary>
        /// Executes the scalar command.
        /// </summary>
        /// <param name="commandText">Command.</param>
        /// <param name="parameters">Parameters.</param>
        /// <returns></returns>
        public object ExecuteCommand(string commandText, IEnumerable<OracleParameter> parameters = null)
        {
            try
            {
                var sqlCommand = new OracleCommand
                {
                    CommandText = commandText,
                    Connection = _connection                  
                };
    
                sqlCommand.BindByName = true;

                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        sqlCommand.Parameters.Add(parameter);
                    }
                }

                return sqlCommand.ExecuteScalar();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Executes the data reader.
        /// </summary>
        /// <param name="commandText">Command.</param>
        /// <param name="parameters">Parameters.</param>
        /// <returns></returns>
        public OracleDataReader ExecuteDataReader(string commandText, IEnumerable<OracleParameter> parameters = null)
        {
            try
            {
                var sqlCommand = new OracleCommand
                {
                    CommandText = commandText,
                    Connection = _connection
                };

                sqlCommand.BindByName = true;

                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        sqlCommand.Parameters.Add(parameter);
                    }
                }

                // The returned reader keeps the shared connection busy until the caller closes it.
                return sqlCommand.ExecuteReader();
            }
            catch (Exception e)
            {

                throw e;
            }
        }

        /// <summary>
        /// Opens the connection.
        /// </summary>
        public void OpenConnection(string connectionString)
        {
            if (_connection.State == ConnectionState.Closed)
            {
                try
                {
                    _connection.ConnectionString = connectionString;
                    _connection.Open();
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }
        
        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void CloseConnection()
        {
            if (_connection.State == ConnectionState.Open)
            {
                // Close is called after Dispose has already released the connection, so this
                // instance cannot be opened again.
                _connection.Dispose();
                _connection.Close();
            }
        }
    }
}
