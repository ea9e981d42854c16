using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace torrelio.MicroFlow.Data.SQLServer
{
    /// <summary>
    /// Wraps one SqlConnection opened in the constructor; every command runs on that same
    /// connection and, once OpenTransaction has been called, inside the pending transaction.
    /// </summary>
    public class SQLHelper
    {
        #region Properties
        private readonly SqlConnection _connection = new SqlConnection();
        private static SQLHelper _instance;
        private SqlTransaction _transaction = null;
        #endregion Properties

        /// <summary>
        /// Carrega o helper (classe singleton para acessar os dados do SQL Server).
        /// </summary>
        /// <param name="connectionString">Recebe a string de conexao para abrir o banco de dados.</param>
        public SQLHelper(string connectionString)
        {
            try
            {
                // Opening here means a helper is only ever handed out with a live connection, or
                // construction fails with the open error.
                OpenConnection(connectionString);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        #region Methods

        /// <summary>
        /// Executes the scalar command.
        /// </summary>
        /// <param name="commandText">Command.</param>
        /// <param name="parameters">Parameters.</param>
        /// <returns></returns>
        public object ExecuteCommand(string commandText, IEnumerable<SqlParameter> parameters = null)
        {
            try
            {
                var sqlCommand = new SqlCommand
                {
                    CommandText = commandText,
                    Connection = _connection
                };

                // Once a transaction is open, every command on this connection must be enlisted in
                // it, otherwise SqlClient rejects the command.
                if (_transaction != null)
                    sqlCommand.Transaction = _transaction;

                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        sqlCommand.Parameters.Add(parameter);
                    }
                }

                // Returns the first column of the first row, or null when the result set is empty.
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
        public SqlDataReader ExecuteDataReader(string commandText, IEnumerable<SqlParameter> parameters = null)
        {
            try
            {
                var sqlCommand = new SqlCommand
                {
                    CommandText = commandText,
                    Connection = _connection
                };

                if (_transaction != null)
                    sqlCommand.Transaction = _transaction;

                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        sqlCommand.Parameters.Add(parameter);
                    }
                }

                // The reader keeps the shared connection busy until it is closed; the caller must
                // close it before running another command on this helper.
                return sqlCommand.ExecuteReader();
            }
            catch (Exception e)
            {

                throw e;
            }
        }

        /// <summary>
        /// Executes the non query.
        /// </summary>
        /// <param name="commandText">Command.</param>
        /// <param name="parameters">Parameters.</param>
        /// <returns></returns>
        public object ExecuteNonQuery(string commandText, IEnumerable<SqlParameter> parameters = null)
        {
            try
            {
                var sqlCommand = new SqlCommand
                {
                    CommandText = commandText,
                    Connection = _connection
                };

                if (_transaction != null)
                    sqlCommand.Transaction = _transaction;

                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        sqlCommand.Parameters.Add(parameter);
                    }
                }

                // The boxed value is the affected row count, and -1 for statements that report no
                // rows.
                return sqlCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {

                throw e;
            }
        }

        /// <summary>
        /// Executes the script command.
        /// </summary>
        /// <param name="commandText">Command.</param>
        /// <param name="parameters">Parameters.</param>
        /// <returns>Retorna em tabelas que pode estar alguns resultados do script.</returns>
        public object ExecuteScriptCommand(string commandText, IEnumerable<SqlParameter> parameters = null)
        {
            try
            {
                var sqlCommand = new SqlCommand
                {
                    CommandText = commandText,
                    Connection = _connection
                };

                if (_transaction != null)
                    sqlCommand.Transaction = _transaction;

                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        sqlCommand.Parameters.Add(parameter);
                    }
                }


                SqlDataAdapter da = new SqlDataAdapter(sqlCommand);
                DataSet ds = new DataSet();
                // Fill creates one DataTable for each result set the script returns, so a batch of
                // several SELECTs yields several tables.
                da.Fill(ds);

                List<DataTable> tables = new List<DataTable>();

                for (int i = 0; i < ds.Tables.Count; i++)
                {
                    tables.Add(ds.Tables[i]);
                }

                // A script that returns no result sets yields the fixed message string instead of
                // an empty list, so callers must check the runtime type of the result.
                if (tables.Count != 0)
                    return tables;
                else
                    return "Script executado com sucesso";
            }
            catch (Exception e)
            {
                // Failures come back as the Exception object rather than being thrown, so the
                // caller tells success from failure by the type of the result.
                return e;
            }
        }

        /// <summary>
        /// Opens the transaction.
        /// </summary>
        public void OpenTransaction()
        {
            // Commands issued after this point pick up the transaction through the _transaction
            // field until CloseTransaction runs.
            _transaction = _connection.BeginTransaction();
        }

        /// <summary>
        /// Opens the connection.
        /// </summary>
        public void OpenConnection(string connectionString)
        {
            // Opening is skipped unless the connection is closed, so a second call with a
            // different string does not switch databases while the connection is open.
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
        /// Closes the transaction.
        /// </summary>
        public void CloseTransaction()
        {
            try
            {
                // If the commit fails the work is rolled back, and the commit error is passed on
                // to the caller. Calling this without an open transaction throws a
                // NullReferenceException.
                _transaction.Commit();
            }
            catch (Exception)
            {
                _transaction.Rollback();
                throw;
            }
            finally
            {
                // Cleared in every case so that later commands run outside any transaction.
                _transaction = null;
            }
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void CloseConnection()
        {
            if (_connection.State == ConnectionState.Open)
            {
                _connection.Close();
                // After Dispose this instance cannot be reopened; a new helper is needed.
                _connection.Dispose();
            }
        }

        /// <summary>
        /// Select registers DataSet.
        /// </summary>
        /// <returns>The registers.</returns>
        /// <param name="commandText">Command Text.</param>
        /// <param name="parameters">Parameters.</param>
        public DataSet SelectRegisters(string commandText, IEnumerable<SqlParameter> parameters)
        {
            var sqlCommand = new SqlCommand
            {
                CommandText = commandText,
                Connection = _connection,
                CommandTimeout = 60000 // Aumentou o tempo de acesso para não da problema em carga massiva 
            };

            if (_transaction != null)
                sqlCommand.Transaction = _transaction;

            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    sqlCommand.Parameters.Add(parameter);
                }
            }

            SqlDataAdapter da = new SqlDataAdapter(sqlCommand);
            DataSet ds = new DataSet();
            da.Fill(ds);

            return ds;
        }

        /// <summary>
        /// Executes the reader command DataReader.
        /// Obs.: exclusiamente para carga ou treinamento, pois não faz a transação.
        /// </summary>
        /// <returns>The registers.</returns>
        /// <param name="commandText">Command Text.</param>
        /// <param name="parameters">Parameters.</param>
        public SqlDataReader ExecuteReaderCommand(string commandText, IEnumerable<SqlParameter> parameters)
        {
            // Unlike the other methods, this command is never enlisted in _transaction, so it
            // fails while a transaction is open on this connection.
            var sqlCommand = new SqlCommand
            {
                CommandText = commandText,
                Connection = _connection,
                CommandTimeout = 60000 // Aumentou o tempo de acesso para não da problema em carga massiva 
            };

            try
            {
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        sqlCommand.Parameters.Add(parameter);
                    }
                }

                return sqlCommand.ExecuteReader();
            }
            catch (Exception e)
            {

                throw e;
            }
        }

        /// <summary>
        /// Obtém o valor Inteiro do Sql Equivalente ao campo em SQLDataReader
        /// Campos do Sql do tipo: BigInt, Int, SmallInt, TinyInt
        /// </summary>
        /// <param name="objectBD">Campo do banco de dados</param>
        /// <returns>Ineteiro nullable</returns>
        public static int? GetValueInt(object objectBD)
        {
            // The check compares the type name, so DBNull.Value maps to null; a null reference
            // throws here instead. Values outside the Int32 range throw an OverflowException.
            if (objectBD.GetType().Name.Contains("DBNull"))
                return null;
            else
                return Convert.ToInt32(objectBD);
        }

        /// <summary>
        /// Obtém o valor Inteiro do Sql Equivalente ao campo em SQLDataReader
        /// Campos do Sql do tipo: BigInt
        /// </summary>
        /// <param name="objectBD">Campo do banco de dados</param>
        /// <returns>Ineteiro nullable</returns>
        public static long? GetValueLong(object objectBD)
        {
            if (objectBD.GetType().Name.Contains("DBNull"))
                return null;
            else
                return Convert.ToInt64(objectBD);
        }

        /// <summary>
        /// Obtém o valor Guid do Sql Equivalente ao campo em SQLDataReader
        /// Campos do Sql do tipo: UniqueIdentifier
        /// </summary>
        /// <param name="objectBD">Campo do banco de dados</param>
        /// <returns>Guid nullable</returns>
        public static Guid? GetValueGuid(object objectBD)
        {
            // An empty string is treated like NULL. Any other text must parse as a Guid, otherwise
            // a FormatException is thrown.
            if (objectBD.GetType().Name.Contains("DBNull") || objectBD.ToString().Length.Equals(0))
                return null;
            else
                return new Guid(objectBD.ToString());
        }

        /// <summary>
        /// Obtém o valor DateTime do Sql Equivalente ao campo em SQLDataReader
        /// Campos do Sql do tipo: DateTime
        /// </summary>
        /// <param name="objectBD">Campo do banco de dados</param>
        /// <returns>DateTime nullable</returns>
        public static DateTime? GetValueDateTime(object objectBD)
        {
            if (objectBD.GetType().Name.Contains("DBNull"))
                return null;
            else
                return (DateTime)(objectBD);
        }

        /// <summary>
        /// Obtém o valor Booleano do Sql Equivalente ao campo em SQLDataReader
        /// Campos do Sql do tipo: Bit
        /// </summary>
        /// <param name="objectBD">Campo do banco de dados</param>
        /// <returns>Boolean nullable</returns>
        public static bool? GetValueBoolean(object objectBD)
        {
            if (objectBD.GetType().Name.Contains("DBNull"))
                return null;
            else
                return Convert.ToBoolean(objectBD);
        }
        #endregion
    }
}
