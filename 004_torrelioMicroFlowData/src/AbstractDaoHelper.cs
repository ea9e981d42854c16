/*
 * Declares the contract that SQLite data helpers implement: run a statement with no result, read
 * rows into a DataSet, or read a single value as a string, each with an optional list of
 * parameters.
 */
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;

namespace torrelio.MicroFlow.Data
{
    public abstract class AbstractDaoHelper
    {
        private string ConnectionString;

        #region Constructors

        protected AbstractDaoHelper()
        {
            
        }

        #endregion

        #region Implemented Functions Abstract

        public abstract void ExecuteNonQuery(string query, List<SQLiteParameter> parameters = null);

        public abstract DataSet ExecuteReader(string query, List<SQLiteParameter> parameters = null);

        public abstract string ExecuteScalar(string query, List<SQLiteParameter> parameters = null);

        #endregion
    }
}
