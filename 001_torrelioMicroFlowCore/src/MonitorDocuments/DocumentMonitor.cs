/*
 * Runs a background thread that every five minutes looks for documents stuck in status 2 for more
 * than 20 minutes and resets them to status 1, with a message asking for resubmission. The
 * database kind is inferred from the connection string text. That choice picks either an Oracle
 * path through OracleHelper or a SQL Server path through SqlClient. Both paths collect the stalled
 * DocIds and pass them to RejectDocuments, which runs one parameterized UPDATE and reports the
 * count through Heartbeat. Start and Stop share the running flag and a reset event that lets Stop
 * wake the thread without waiting out the interval.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using torrelio.HB;
using torrelio.HB.Core.Model;
using torrelio.MicroFlow.Core.Manager;
using torrelio.MicroFlow.Data.Oracle;
using torrelio.MicroFlow.Logging;
using Oracle.ManagedDataAccess.Client;

namespace torrelio.MicroFlow.Core.MonitorDocuments
{
    public class DocumentMonitor
    {
        private static LogHelper _log => ApplicationManager.Log.Value;
        private Thread _monitorThread;
        /// <summary>
        /// _isRunning is written by Start and Stop and read by the monitor thread. The event wakes
        /// the waiting thread so it sees the flag change promptly.
        /// </summary>
        private bool _isRunning;
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);


        public void Start()
        {
            _log.Info("Monitor de documentos em processamento iniciado.");
            _isRunning = true;
            // Reset clears any earlier Stop signal, so a restarted monitor waits its full interval
            // again.
            _stopEvent.Reset();
            _monitorThread = new Thread(MonitorDocuments);
            _monitorThread.Start();
        }
        public void Stop()
        {
            _isRunning = false;
            // Setting the event ends the five-minute wait at once. Join then returns after the
            // current pass instead of up to five minutes later.
            _stopEvent.Set();
            _monitorThread.Join();
        }
        /// <summary>
        /// Runs one check as soon as the thread starts, then one per interval until Stop.
        /// </summary>
        private void MonitorDocuments()
        {
            while (_isRunning)
            {
                try
                {
                    CheckAndRejectStalledDocuments();
                }
                catch (Exception ex)
                {
                    // Catching here keeps one failed pass from ending the thread; the next pass
                    // tries again after the wait. Failures include a bad connection, a query error
                    // or an unsupported database.
                    _log.Error(ex.ToString(), "Erro ao verificar documentos.");
                }

                // 300000 ms is five minutes. WaitOne returns early when Stop sets the event.
                _stopEvent.WaitOne(300000);
            }
        }
        private void CheckAndRejectStalledDocuments()
        {
            _log.Info("Verificando se existe documentos em processamento...");
    
            string connectionString = ApplicationManager.GetConnectionString();

            // The connection string is logged only after its password keys have been removed.
            _log.Info("Verificando no banco: " + RemovePassword(connectionString));
    
            // This 20-minute timeout feeds only the SQL Server query. The Oracle query carries its
            // own 20-minute interval in its SQL text.
            TimeSpan processingTimeout = TimeSpan.FromMinutes(20);
            // The check is a substring test on the upper-cased text. "Data
            // Source=(DESCRIPTION=(ADDRESS=...))" has both markers and is treated as Oracle. "Data
            // Source=dbhost;Initial Catalog=Docs" or "Server=dbhost;..." falls to SQL Server.
            // Anything else throws and is logged by the loop.
            if (connectionString.ToUpper().Contains("DATA SOURCE=") && connectionString.ToUpper().Contains("(DESCRIPTION="))
            {

                //Oracle
                _log.Info("Iniciando checkagem no banco ORACLE");
                CheckOracleDocuments(connectionString);


            }
            else  if (connectionString.ToUpper().Contains("SERVER=") || connectionString.ToUpper().Contains("DATA SOURCE="))
            {
                //SQL Server
                _log.Info("Iniciando checkagem no banco SQLSERVER");
                CheckSqlServerDocuments(connectionString, processingTimeout);
            }
            else
            {
                throw new InvalidOperationException("Tipo de banco de dados não suportado.");
            }
            _log.Info("Verificação concluída.");
        }
        /// <summary>
        /// Parses the string as key/value pairs and drops Password and Pwd. If parsing throws
        /// ArgumentException, an empty string is logged instead of the raw text.
        /// </summary>
        private static string RemovePassword(string connectionString)
        {
            try
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                builder.Remove("Password");
                builder.Remove("Pwd");
                return builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }
        private void CheckSqlServerDocuments(string connectionString, TimeSpan processingTimeout)
        {
            // DATEDIFF counts minute boundaries between InsertDate and the database clock. With a
            // 20-minute timeout, a row inserted at 10:00 first matches at 10:21.
            string query = @"
            SELECT DocId 
            FROM tbDocuments 
            WHERE Status = 2 AND DATEDIFF(MINUTE, InsertDate, GETDATE()) > @Timeout";

            using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new System.Data.SqlClient.SqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@Timeout", processingTimeout.TotalMinutes);
                    using (var reader = command.ExecuteReader())
                    {
                        List<string> stalledDocumentIds = new List<string>();

                        while (reader.Read())
                        {
                            stalledDocumentIds.Add(reader["DocId"].ToString());
                        }

                        if (stalledDocumentIds.Any())
                        {
                            _log.Info($"Foram encontrados {stalledDocumentIds.Count} documentos em processamento a mais de 20 minutos. Incianco Rejeição dos mesmos!");
                            // The reader is still open on this connection; RejectDocuments opens a
                            // separate connection of its own for the update.
                            RejectDocuments(stalledDocumentIds, connectionString);
                        }
                    }
                }
            }
        }
        private void CheckOracleDocuments(string connectionString)
        {
            // The cutoff uses SYSDATE, so the database server's clock decides the age, not this
            // machine's.
            const string query = @"
        SELECT DOCID 
        FROM TBDOCUMENTS 
        WHERE STATUS = 2 AND INSERTDATE < SYSDATE - INTERVAL '20' MINUTE";

            _log.Info("Executando consulta Oracle para verificar documentos em processamento...");

            var helper = new OracleHelper(connectionString);

            _log.Info("Conectando ao banco de dados...");
            _log.Info("Conexão estabelecida.");

            // The total of status-2 rows is logged as context for the match result below.
            string checkStatusQuery = "SELECT COUNT(*) FROM TBDOCUMENTS WHERE STATUS = 2";
            var statusCount = helper.ExecuteCommand(checkStatusQuery);
            _log.Info($"Total de documentos com STATUS = 2: {statusCount}");

            string checkDateQuery = "SELECT SYSDATE FROM dual";
            var oracleSysDate = helper.ExecuteCommand(checkDateQuery);

            _log.Info("Executando consulta...");

            using (OracleDataReader reader = helper.ExecuteDataReader(query))
            {
                List<string> stalledDocumentIds = new List<string>();

                while (reader.Read())
                {

                    var docId = reader["DOCID"].ToString();
                    stalledDocumentIds.Add(docId);



                    // Every column of each matched row is logged by name and value before the id
                    // is reported.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string columnName = reader.GetName(i);
                        string columnValue = reader[i]?.ToString() ?? "NULL";

                        _log.Info("Coluna: " + columnName + ", Valor: " + columnValue);
                    }
                    _log.Info("Documento encontrado: " + docId);
                }

                if (stalledDocumentIds.Any())
                {
                    _log.Info($"Foram encontrados {stalledDocumentIds.Count} documentos em processamento a mais de 20 minutos. Iniciando rejeição dos mesmos!");
                    RejectDocuments(stalledDocumentIds, connectionString);
                }
                else
                {
                    _log.Info("Nenhum documento encontrado em processamento a mais de 20 minutos.");
                }
            }
        }

        /// <summary>
        /// Both callers pass only non-empty lists, so the IN clause always has at least one
        /// parameter.
        /// </summary>
        private void RejectDocuments(List<string> documentIds, string connectionString)
        {
            _log.Info($"Rejeitando documentos...");
            string updateQuery;
            const string lastMessage = "Não foi possível processar o documento. Necessário reenvio.";

            // Same text test as in CheckAndRejectStalledDocuments, so Oracle strings take the
            // OracleHelper branch.
            if (connectionString.ToUpper().Contains("DATA SOURCE=") && connectionString.ToUpper().Contains("(DESCRIPTION="))
            {
                //Oracle
                updateQuery = @"UPDATE TBDOCUMENTS 
                         SET STATUS = 1, LASTMESSAGE = :LASTMESSAGE 
                         WHERE DOCID IN (" + string.Join(", ", documentIds.Select((id, index) => string.Format(":DOCUMENTID{0}", index))) + ")";

                // Each id gets its own named parameter, keeping the ids out of the SQL text. Three
                // ids give "DOCID IN (:DOCUMENTID0, :DOCUMENTID1, :DOCUMENTID2)", with values
                // added in the same index order.
                var parameters = new List<OracleParameter>
                {
                    new OracleParameter(":LASTMESSAGE", lastMessage)
                };

                for (int i = 0; i < documentIds.Count; i++)
                {
                    parameters.Add(new OracleParameter(string.Format(":DOCUMENTID{0}", i), documentIds[i]));
                }

                try
                {
                    var helper = new OracleHelper(connectionString);
                    helper.ExecuteCommand(updateQuery, parameters);
                    _log.Info("Documentos rejeitados.");
                }
                catch (Exception ex)
                {
                    _log.Error("Erro ao rejeitar documentos: " + ex.Message);
                    // An Oracle failure is logged and returns early, so no heartbeat is sent for
                    // that pass.
                    return;
                }
            }
            else
            {
                //SQL Server
                updateQuery = @"UPDATE tbDocuments 
                         SET Status = 1, LastMessage = @LastMessage 
                         WHERE DocId IN (" + string.Join(", ", documentIds.Select((id, index) => string.Format("@DocumentId{0}", index))) + ")";
                // The SQL Server branch builds the same shape with @DocumentId0, @DocumentId1 and
                // so on. An exception here is not caught locally; it reaches the loop's handler
                // and also skips the heartbeat.
                using (var connection = GetDatabaseConnection(connectionString))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = updateQuery;
                        command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@LastMessage", lastMessage));
                        for (int i = 0; i < documentIds.Count; i++)
                        {
                            command.Parameters.Add(new System.Data.SqlClient.SqlParameter($"@DocumentId{i}", documentIds[i]));
                        }
                        // rowsAffected can be below the list size if a row's status changed
                        // between the select and this update.
                        var rowsAffected = command.ExecuteNonQuery();
                        _log.Info($"Total de : {rowsAffected} documentos rejeitados.");
                    }
                }
            }

            // The warning reports how many ids were submitted, not how many rows the update
            // changed.
            Heartbeat.Instance.SendMessage($"{documentIds.Count} documentos rejeitados por estarem em processamento há mais de 20 minutos.", MessageSeverity.WARNING);

        }
        /// <summary>
        /// Applies the same text tests as the callers and returns the connection unopened. The
        /// caller must open it.
        /// </summary>
        private IDbConnection GetDatabaseConnection(string connectionString)
        {
            _log.Info("Abrindo Conexão com o banco.");

            if (connectionString.ToUpper().Contains("DATA SOURCE=") && connectionString.ToUpper().Contains("(DESCRIPTION="))
            {
                return new OracleConnection(connectionString);
            }

            if (connectionString.ToUpper().Contains("SERVER=") || connectionString.ToUpper().Contains("DATA SOURCE="))
            {
                return new System.Data.SqlClient.SqlConnection(connectionString);
            }

            throw new InvalidOperationException("Tipo de banco de dados não suportado ou string de conexão inválida.");
        }
    }
}
