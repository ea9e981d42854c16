/*
 * Runs SQLite commands over one connection that the caller supplies. Each call opens that
 * connection through CheckConnection, runs its command and closes the connection again in a
 * finally block. ExecuteReader copies every row into a string array and builds a DataTable from
 * those arrays through ConvertListToDataTable, so callers receive only text values.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.Threading;

namespace torrelio.MicroFlow.Data.SQLite
{
    public class SQLiteDaoHelper : AbstractDaoHelper
    {


        #region Constructors

        public SQLiteDaoHelper(SQLiteConnection sqliteConnection)
        {
            // The connection is only stored here and is not opened; each Execute method opens it
            // through CheckConnection and closes it when it finishes.
            _databaseConnection = sqliteConnection;
            

        }

        // Fazer com que a aplicacao seja thread-safe, entao precisa-se colocar essa propriedade como static
        private static readonly object Lock = new object();

        #endregion
        #region Implemented Functions Abstract

        private SQLiteConnection _databaseConnection;

        public void CheckConnection()
        {
            lock (Lock)
            {
                // Polls every 100 ms while the connection is in any state other than Closed, so a
                // call waits until another call on the same connection has closed it. The static
                // lock is held for the whole wait and the Open, so two waiting callers cannot both
                // see Closed and both open the connection.
                while (_databaseConnection.State != ConnectionState.Closed)
                {
                    System.Threading.Thread.Sleep(100);

                }
                _databaseConnection.Open();
            }

        }

        public override void ExecuteNonQuery(string query, List<SQLiteParameter> parameters = null)
        {
            CheckConnection();
            try
            {
                SQLiteCommand sqliteCommand = _databaseConnection.CreateCommand();
                if (parameters != null)
                {
                    foreach (SQLiteParameter parameter in parameters)
                    {
                        sqliteCommand.Parameters.Add(parameter);
                    }
                }
                
                sqliteCommand.CommandText = query;
                sqliteCommand.ExecuteNonQuery();
            }
            finally
            {
                // Closing in finally puts the connection back to Closed even when the command
                // throws, and that is what lets the next CheckConnection stop waiting.
                _databaseConnection.Close();
            }
        }

        public override DataSet ExecuteReader(string query, List<SQLiteParameter> parameters = null)
        {
            
            CheckConnection();
            try
            {
                SQLiteCommand sqliteCommand = _databaseConnection.CreateCommand();
                
                sqliteCommand.CommandText = query;

                if (parameters != null)
                {
                    foreach (SQLiteParameter parameter in parameters)
                    {
                        sqliteCommand.Parameters.Add(parameter);
                    }
                }
                SQLiteDataReader results = sqliteCommand.ExecuteReader();
                List<string[]> listResults = new List<string[]>();
                // Column names are read from the first row only. If the query returns no rows,
                // this stays null, and ConvertListToDataTable then returns a table with no columns
                // and never indexes the null list.
                List<string> columnNames = null;
                while (results.Read())
                {
                    string[] stringResult = new string[results.FieldCount];

                    if(columnNames == null)
                    {
                        columnNames = new List<string>();
                        for (int i = 0; i < results.FieldCount; i++)
                            columnNames.Add(Convert.ToString(results.GetName(i)));
                    }

                    for (int i = 0; i < results.FieldCount; i++)
                    {
                        var data = results.GetValue(i);
                        // Byte-array values are decoded as UTF-8 text. Every other value goes
                        // through Convert.ToString, which turns DBNull into an empty string.
                        if (data.GetType() == new byte[] { }.GetType())
                            stringResult[i] = System.Text.Encoding.UTF8.GetString((byte[])results.GetValue(i));
                        else
                            stringResult[i] = Convert.ToString(results.GetValue(i));
                    }

                    listResults.Add(stringResult);
                }

                DataTable dataTable = ConvertListToDataTable(listResults, columnNames);

                DataSet ds = new DataSet();
                ds.Tables.Add(dataTable);

                return ds;
            }
            finally
            {
                _databaseConnection.Close();
            }
        }

        private DataTable ConvertListToDataTable(List<string[]> listResults, List<string> columnNames)
        {
            int count = 0;
            DataTable dataTableResult = new DataTable();

            // The column count is the length of the longest row. Each row has FieldCount entries
            // from the same reader, so three fields give three columns, named in order from
            // columnNames.
            foreach (string[] item in listResults)
                if (item.Length > count)
                    count = item.Length;

            for (int i = 0; i < count; i++)
                dataTableResult.Columns.Add(columnNames[i]);
            
            // Columns are added without a type. Each string[] is passed as the row's values,
            // filling the columns by position.
            foreach (string[] item in listResults)
                dataTableResult.Rows.Add(item);

            return dataTableResult;
        }

        public override string ExecuteScalar(string query, List<SQLiteParameter> parameters)
        {
            CheckConnection();
            try
            {
                SQLiteCommand sqliteCommand = _databaseConnection.CreateCommand();
                if (parameters != null)
                {
                    foreach (SQLiteParameter parameter in parameters)
                    {
                        sqliteCommand.Parameters.Add(parameter);
                    }
                }

                sqliteCommand.CommandText = query;

                // Convert.ToString returns an empty string when the result is null, for example
                // when no row matches, and also when it is DBNull.
                string result = Convert.ToString(sqliteCommand.ExecuteScalar());

                return result;
            }
            finally
            {
                _databaseConnection.Close();
            }
        }

        #endregion
    }
}
