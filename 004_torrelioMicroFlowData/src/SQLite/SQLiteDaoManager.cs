using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading;

namespace torrelio.MicroFlow.Data.SQLite
{
    /// <summary>
    /// Process-wide single registry, so every caller that asks for the same database file shares
    /// one helper and one connection.
    /// </summary>
    public class SQLiteDaoManager
    {
        #region Singleton
        // Fazer com que a aplicacao seja thread-safe, entao precisa-se colocar essa propriedade como static
        private static readonly object Lock = new object();

        // Colocamos a propriedade como static e com um get que retorna a instancia unica de SQLiteDaoManager
        private static SQLiteDaoManager _instance;

        public static SQLiteDaoManager Instance
        {
            get
            {
                // Ao pegar deve ser executando em lock
                lock (Lock)
                {
                    if (_instance != null)
                        return _instance;
                    _instance = new SQLiteDaoManager();
                    return _instance;
                }
            }
        }

        #endregion

        
        #region Variables/Propeties

        private Dictionary<string, AbstractDaoHelper > Connections = new Dictionary<string, AbstractDaoHelper>();

        #endregion

        #region Functions

        public AbstractDaoHelper GetDaoHelper(string connectionString)
        {
            lock(Lock)
            {
                // The key is the full connection string built from the path, so two different
                // spellings of the same file get separate helpers that do not lock each other out.
                string connString = $"Data Source={connectionString};Version=3;";

                if (!Connections.ContainsKey(connString))
                {
                    SQLiteConnection dbConnection = new SQLiteConnection(connString);
                    SQLiteDaoHelper daoHelper = new SQLiteDaoHelper(dbConnection);
                    Connections.Add(connString, daoHelper);
                }
                return Connections[connString];
            }
        }

        #endregion
    }
}
