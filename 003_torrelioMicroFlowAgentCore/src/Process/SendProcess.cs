/*
 * Runs one send worker that, on its own thread, repeatedly walks the owner's send processes, reads
 * pending documents from a folder or from an Oracle or SQL Server table, wraps each in a
 * MicroFlowMessage and posts it to the web service, then sleeps for the given interval. A document
 * leaves its source only after the post succeeds: a file is deleted and a row is set to STATUS 1,
 * while any document that fails stays for the next pass. Each step catches and logs its own
 * exceptions, so one bad file or row does not end the loop. ApplicationManager builds the worker,
 * and ThreadManager starts, checks and stops it through IThreadProcess.
 */
using torrelio.MicroFlow.Data.Oracle;
using torrelio.MicroFlow.Data.SQLServer;
using torrelio.MicroFlow.Logging;
using LogHelper = torrelio.MicroFlow.Logging.LogHelper;
using torrelio.MicroFlow.Model.Interface;
using torrelio.MicroFlow.Model.Process;
using Oracle.ManagedDataAccess.Client;
using torrelio.MicroFlow.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using torrelio.MicroFlow.Agent.Core.Config;
using System.Threading;
using System.Net;
using System.Text.RegularExpressions;
using torrelio.MicroFlow.Agent.Core.WSMicroFlow;
using torrelio.MicroFlow.Model.Agent;

namespace torrelio.MicroFlow.Agent.Core.Process
{
    public class SendProcess : IThreadProcess
    {
        /// <summary>
        /// Built in the constructor, so the name given there is the one ThreadManager uses to find
        /// this worker.
        /// </summary>
        private readonly Thread _processThread;
        /// <summary>
        /// Holds the manager's configuration as it was at construction; later replacement of the
        /// manager's Config is not seen here.
        /// </summary>
        private readonly MicroFlowAgent _config;
        private readonly List<Config.Process> _configSendProcesses;
        private LogHelper _log;
        private int _timer;
        /// <summary>
        /// Volatile so that a Stop call from another thread is seen by the loop on its next check.
        /// </summary>
        public volatile bool Executing = true;
        /// <summary>
        /// Shared by the directory and database paths; each use assigns a fresh message before
        /// reading it.
        /// </summary>
        private string _messageWs = "";

        public SendProcess(string name, List<Config.Process> configSendProcesses, int timer, LogHelper log)
        {
            // This needs the downloaded configuration, so the worker must be constructed only
            // after the manager has replaced its Config.
            _config = Manager.ApplicationManager.Instance.Config;
            _configSendProcesses = configSendProcesses;
            _processThread = new Thread(Execute){ Name = name };
            _timer = timer;
            _log = log;
        }

        public string GetName()
        {
            return _processThread.Name;
        }

        public void Start()
        {
            _processThread.Start();
        }

        public void Stop()
        {
            // The loop is not interrupted; it ends after the current pass and the following sleep,
            // which can take the full timer, for example 30000 ms, plus the pass itself.
            Executing = false;
        }

        public ThreadState CheckState()
        {
            // Reports the raw thread state, for example Unstarted before Start and Stopped once
            // Execute has returned.
            return _processThread.ThreadState;
        }

        public void Execute()
        {
            // The first pass runs immediately after Start, and each later pass follows a full
            // sleep.
            while (Executing)
            {
                foreach (var process in _configSendProcesses)
                {
                    // A process with both sources handles its folder first and its table second in
                    // the same pass.
                    if (process.DirectoryConfig != null)
                    {
                        ExecuteDirectoryProcess(process);
                    }

                    if (process.DatabaseConfig != null)
                    {
                        ExecuteDatabaseProcess(process);
                    }
                }

                Thread.Sleep(_timer);
            }
        }

        private void ExecuteDirectoryProcess(Config.Process process)
        {
            // Creating a missing folder lets a fresh install find an empty folder rather than
            // failing on every pass; a creation error is only logged.
            CreateDirectory(process);

            var fileNames = GetFiles(process);

            // limita a quantidade de arquivos para no máximo o que foi setado no arquivo de config
            if (fileNames.Length > process.DirectoryConfig.QuantityFilesToSend)
                fileNames = fileNames.Take(process.DirectoryConfig.QuantityFilesToSend).ToArray();

            if (fileNames.Length > 0)
                _log.Info("Foram encontrados {0} arquivos para processamento.", fileNames.Length);

            foreach (var fileName in fileNames)
            {
                var content = GetFileContent(process, fileName);
                // Null marks a failed read, while an empty file still yields a message and is
                // sent.
                if (content == null)
                    continue;

                // ExecuteWS catches its own errors and tells whether the send worked, so the file
                // below is deleted only once it was sent.
                _messageWs = CreateMessageWs(process, content);
                if (string.IsNullOrEmpty(_messageWs))
                    continue;

                _log.Info("[Send] - Efetuando comunicação com o WebService. OwnerId: {0}, Kind: {1}", process.OwnerId,
                    process.Kind);

                // A failed read, a failed serialization or a failed send leaves the file in the
                // folder for the next pass.
                if (!ExecuteWS(process, _messageWs))
                    continue;

                // The delete runs only after a successful post; if it fails, the same file is read
                // and posted again on the next pass.
                RemoveFile(process, fileName);
            }
        }

        private void CreateDirectory(Config.Process process)
        {
            try
            {
                if (!Directory.Exists(process.DirectoryConfig.Path))
                {
                    _log.Info("Criado o diretório: {0}", process.DirectoryConfig.Path);
                    Directory.CreateDirectory(process.DirectoryConfig.Path);
                }
            }
            catch (Exception exception)
            {
                _log.Info("Erro ao criar o diretório configurado. Diretório: {0}",
                    process.DirectoryConfig.Path);
                _log.Error("Erro ao criar o diretório configurado. Diretório: {0}, Erro: {1}",
                    process.DirectoryConfig.Path, exception);
            }
        }

        private string[] GetFiles(Config.Process process)
        {
            // Starting from an empty array means a listing failure simply yields no work for this
            // pass.
            var fileNames = new string[0];
            try
            {
                // SearchNamePattern follows Directory.GetFiles wildcard rules, with * and ?, and
                // the names returned include the folder path.
                fileNames = Directory.GetFiles(process.DirectoryConfig.Path, process.DirectoryConfig.SearchNamePattern);
            }
            catch (Exception exception)
            {
                _log.Info("Erro ao carregar os arquivos do diretório. Diretório: {0}", process.DirectoryConfig.Path);
                _log.Error("Erro ao carregar os arquivos do diretório. Diretório: {0}, Erro: {1}",
                    process.DirectoryConfig.Path, exception);
            }
            return fileNames;
        }

        /// <summary>
        /// Returns null on any read error rather than throwing, so the caller can tell an empty file
        /// from a failed read.
        /// </summary>
        private string GetFileContent(Config.Process process, string fileName)
        {
            var content = string.Empty;
            try
            {
                content = FileHelper.ReadFile(Path.Combine(process.DirectoryConfig.Path, fileName));
                // Removing a leading byte order mark keeps it from being sent as part of RawData.
                content = FileHelper.RemoveBOM(content);

                _log.Info("Realizado a captura do conteúdo do arquivo '{0}'", fileName);
                // At Debug level the whole document body is written to the log.
                _log.Debug(
                    "Realizado a leitura do conteudo do arquivo '{0}', configurado no diretório '{1}'. Conteúdo do arquivo: '{2}'",
                    fileName, process.DirectoryConfig.Path, content);
            }
            catch (Exception exception)
            {
                _log.Info("Erro ao ler o documento '{0}' - Erro: {1}", fileName, exception.Message);
                _log.Error("Erro ao ler o documento '{0}' - Erro: {1}", fileName, exception);
                return null;
            }
            return content;
        }

        public string CreateMessageWs(Config.Process process, string contentDocument)
        {
            MicroFlowMessage microFlowMessage = null;
            var messageWs = string.Empty;
            try
            {
                // OwnerId and Kind come from the process entry, and the file or row body goes in
                // unchanged as RawData.
                microFlowMessage = new MicroFlowMessage
                {
                    OwnerId = process.OwnerId,
                    Kind = process.Kind,
                    RawData = contentDocument
                };

                messageWs = XmlHelper.XmlSerialize<MicroFlowMessage>(microFlowMessage, true, false);
            }
            catch (Exception exception)
            {
                _log.Info(
                    "Erro ao criar a messagem para o Web Service. Ownerd ID: {0}, Kind: {1}, RawData: {2}. Erro - {3}",
                    process.OwnerId, process.Kind, contentDocument, exception.Message);
                _log.Error(
                    "Erro ao criar a messagem para o Web Service. Ownerd ID: {0}, Kind: {1}, RawData: {2}. Erro - {3}",
                    process.OwnerId, process.Kind, contentDocument, exception);
            }
            // An empty string signals a failed serialization, which callers treat as a reason to
            // skip the document.
            return messageWs;
        }

        private void RemoveFile(Config.Process process, string fileName)
        {
            try
            {
                // File.Delete does not throw when the file is already gone, so a file removed by
                // someone else counts as success.
                File.Delete(Path.Combine(process.DirectoryConfig.Path, fileName));

                _log.Debug("Removido com sucesso o documento '{0}' do diretório: {1}", fileName,
                    process.DirectoryConfig.Path);
            }
            catch (Exception exception)
            {
                _log.Info("Erro ao deletar o arquivo '{0}' da pasta '{1}'. Erro - {2}.", fileName,
                    process.DirectoryConfig.Path, exception.Message);
                _log.Error("Erro ao deletar o arquivo '{0}' da pasta '{1}'. Erro - {2}.", fileName,
                    process.DirectoryConfig.Path, exception);
            }
        }

        /// <summary>
        /// A new service client is built for every message. Failures are logged with the full
        /// message body, and false is returned.
        /// </summary>
        private bool ExecuteWS(Config.Process process, string messageWs)
        {
            try
            {
                // A fresh client per message picks up the WSUrl and proxy from the configuration
                // snapshot each time.
                var ws = new WSMicroFlow.Service {Url = _config.WSUrl};

                if (_config.ProxyConfiguration != null)
                {
                    var wp = new WebProxy();
                    var url = new Uri(_config.ProxyConfiguration.URL);
                    wp.Address = url;
                    if (!string.IsNullOrEmpty(_config.ProxyConfiguration.User) && !string.IsNullOrEmpty(_config.ProxyConfiguration.Password))
                        wp.Credentials = new NetworkCredential(_config.ProxyConfiguration.User, _config.ProxyConfiguration.Password);

                    ws.Proxy = wp;

                    // This sets the process-wide default proxy, the same way the manager does
                    // while downloading the configuration.
                    WebRequest.DefaultWebProxy = wp;
                }

                // Any network or service error raised by Send lands in the catch, which makes the
                // method return false.
                ws.Send(messageWs);

                _log.Info("Realizado com sucesso o envio do Web Service.");
                return true;
            }
            catch (Exception exception)
            {
                _log.Info("Erro ao executar o envio do Web Service. Url: {0}, Message: {1}. Erro - {2}", _config.WSUrl,
                    messageWs, exception.Message);
                _log.Error("Erro ao executar o envio do Web Service. Url: {0}, Message: {1}. Erro - {2}", _config.WSUrl,
                    messageWs, exception);
            }
            return false;
        }

        /// <summary>
        /// The table name is spliced into the SQL text because identifiers cannot be bound as
        /// parameters, so it must first pass this pattern.
        /// </summary>
        private static bool IsValidTableName(string tableName)
        {
            // A segment is a bracketed name such as [Order Items], a double-quoted name such as
            // "DOCS", or a plain identifier such as INPUT_TABLE.
            const string segment = @"(\[[^\[\]]+\]|""[^""]+""|[A-Za-z_][A-Za-z0-9_$#@]*)";
            // Segments may be joined with dots, so dbo.INPUT_TABLE passes, while a name like DOCS;
            // X fails because the space and semicolon fit no segment form.
            return !string.IsNullOrEmpty(tableName) &&
                   Regex.IsMatch(tableName, "^" + segment + @"(\." + segment + ")*$");
        }

        private void ExecuteDatabaseProcess(Config.Process process)
        {
            // An invalid name skips this process entirely for the pass, so no query runs for
            // either provider.
            if (!IsValidTableName(process.DatabaseConfig.InputTableName))
            {
                _log.Error("Nome de tabela inválido. Tabela: {0}", process.DatabaseConfig.InputTableName);
                return;
            }

            // ToUpper makes the match case-insensitive, so oracle and Oracle both match; a
            // provider that matches neither block does nothing.
            if (process.DatabaseConfig.Provider.ToUpper().Equals("ORACLE"))
            {
                // The row cap is bound through ROWNUM, and with no ORDER BY the chosen rows come
                // in no fixed order.
                var querySelectRegisters =
                    $"SELECT ID, DOCUMENTDATA FROM {process.DatabaseConfig.InputTableName} WHERE OWNERNAME = :OWNERNAME AND KIND = :KIND AND STATUS = 0 AND ROWNUM <= :QUANTITYDOCUMENTS";

                var queryUpdateRegister =
                    $"UPDATE {process.DatabaseConfig.InputTableName} SET STATUS = 1 WHERE ID = :ID";

                OracleHelper dao = null;

                try
                {
                    // If the helper cannot be built, the error is logged and the Oracle part is
                    // skipped for this pass.
                    dao = new OracleHelper(process.DatabaseConfig.ConnectionString);
                }
                catch (Exception exception)
                {
                    _log.Debug("Erro ao tentar conectar com o banco. Erro - {0}", exception.Message);
                    _log.Error("Erro ao tentar conectar com o banco. Erro - {0}", exception);
                }

                if (dao != null)
                {
                    // The select closes the connection in its finally block, which is why a new
                    // helper is built before each update below.
                    var dataSet = SelectOracleDocumentsForProcessing(process, dao, querySelectRegisters);
                    if (dataSet != null && dataSet.Tables.Count > 0)
                    {
                        if (dataSet.Tables[0].Rows.Count > 0)
                            _log.Info("Foram encontrados {0} registros para processamento",
                                dataSet.Tables[0].Rows.Count);

                        // Columns are read by position, so index 0 is ID and index 1 is
                        // DOCUMENTDATA, matching the order in the SELECT.
                        foreach (DataRow row in dataSet.Tables[0].Rows)
                        {
                            try
                            {
                                var idDocument = row.ItemArray[0].ToString();
                                var contentDocument = row.ItemArray[1].ToString();

                                // Rows are marked as processed only after a successful send;
                                // the others stay pending for the next pass.
                                _messageWs = CreateMessageWs(process, contentDocument);
                                if (string.IsNullOrEmpty(_messageWs))
                                    continue;

                                _log.Info("[Send] - Efetuando comunicação com o WebService. OwnerId: {0}, Kind: {1}",
                                    process.OwnerId, process.Kind);

                                if (!ExecuteWS(process, _messageWs))
                                    continue;

                                // Renova conexões
                                try
                                {
                                    // UpdateOracleProcessedDocument also closes its connection, so
                                    // each sent row gets a new helper.
                                    dao = new OracleHelper(process.DatabaseConfig.ConnectionString);
                                }
                                catch (Exception exception)
                                {
                                    _log.Debug("Erro ao tentar conectar com o banco. Erro - {0}", exception.Message);
                                    _log.Error("Erro ao tentar conectar com o banco. Erro - {0}", exception);
                                }

                                UpdateOracleProcessedDocument(idDocument, dao, queryUpdateRegister);
                            }
                            catch (Exception exception)
                            {
                                _log.Error("Erro ao processar documento ID: {0}. Erro: {1}",
                                    row.ItemArray[0].ToString(), exception.Message);
                            }
                        }
                    }
                }
            }

            if (process.DatabaseConfig.Provider.ToUpper().Equals("SQLSERVER"))
            {
                // SQL Server limits rows with TOP, so the quantity is written into the text
                // instead of being bound like the Oracle cap.
                var querySqlServerSelectRegisters =
                    $"SELECT TOP {process.DatabaseConfig.QuantityDocumentsToExtract} ID, DOCUMENTDATA FROM {process.DatabaseConfig.InputTableName} WHERE OWNERNAME = @OWNERNAME AND KIND = @KIND AND STATUS = 0";

                var querySqlServerUpdateRegister =
                    $"UPDATE {process.DatabaseConfig.InputTableName} SET STATUS = 1 WHERE ID = @ID";

                SQLHelper daoSqlServer = null;

                try
                {
                    daoSqlServer = new SQLHelper(process.DatabaseConfig.ConnectionString);
                }
                catch (Exception exception)
                {
                    _log.Debug("Erro ao tentar conectar com o banco. Erro - {0}", exception.Message);
                    _log.Error("Erro ao tentar conectar com o banco. Erro - {0}", exception);
                }

                if (daoSqlServer != null)
                {
                    // Unlike the Oracle path, neither the SQL Server select nor the update closes
                    // the connection, so one helper serves all rows.
                    var dataSet = SelectSqlServerDocumentsForProcessing(process, daoSqlServer, querySqlServerSelectRegisters);
                    if (dataSet != null && dataSet.Tables.Count > 0)
                    {
                        if (dataSet.Tables[0].Rows.Count > 0)
                            _log.Info("Foram encontrados {0} registros para processamento",
                                dataSet.Tables[0].Rows.Count);

                        foreach (DataRow row in dataSet.Tables[0].Rows)
                        {
                            try
                            {
                                var idDocument = row.ItemArray[0].ToString();
                                var contentDocument = row.ItemArray[1].ToString();

                                _messageWs = CreateMessageWs(process, contentDocument);
                                if (string.IsNullOrEmpty(_messageWs))
                                    continue;

                                _log.Info("[Send] - Efetuando comunicação com o WebService. OwnerId: {0}, Kind: {1}",
                                    process.OwnerId, process.Kind);

                                if (!ExecuteWS(process, _messageWs))
                                    continue;

                                // Only rows whose post succeeded reach this update; the others
                                // keep STATUS 0 and are selected again next pass.
                                UpdateSqlServerProcessedDocument(idDocument, daoSqlServer, querySqlServerUpdateRegister);
                            }
                            catch (Exception exception)
                            {
                                _log.Error("Erro ao processar documento ID: {0}. Erro: {1}",
                                    row.ItemArray[0].ToString(), exception.Message);
                            }
                        }
                    }
                    // The connection is closed once after every row has been handled.
                    daoSqlServer.CloseConnection();
                }
            }
        }

        private DataSet SelectOracleDocumentsForProcessing(Config.Process process, OracleHelper dao,
            string querySelectRegisters)
        {
            DataSet dataSet = null;
            try
            {
                // The parameters are listed in the same order as their placeholders appear in the
                // query.
                var parameters = new List<OracleParameter>
                {
                    new OracleParameter("OWNERNAME", process.OwnerName),
                    new OracleParameter("KIND", process.Kind),
                    new OracleParameter("QUANTITYDOCUMENTS", process.DatabaseConfig.QuantityDocumentsToExtract)
                };

                // A failure leaves dataSet null, which the caller checks before touching any rows.
                dataSet = dao.SelectRegisters(querySelectRegisters, parameters);
            }
            catch (Exception exception)
            {
                _log.Info("Erro ao selecionar os documentos para processamento. Kind: {0}, Query: {1}. Erro - {2}",
                    process.Kind, querySelectRegisters, exception.Message);
                _log.Error("Erro ao selecionar os documentos para processamento. Kind: {0}, Query: {1}. Erro - {2}",
                    process.Kind, querySelectRegisters, exception);
            }
            finally
            {
                // Closing happens on success too, so the helper cannot be reused for the update
                // without reconnecting.
                dao.CloseConnection();
            }

            return dataSet;
        }

        private void UpdateOracleProcessedDocument(string idDocument, OracleHelper dao, string queryUpdateRegister)
        {
            try
            {
                var parameters = new List<OracleParameter>
                {
                    new OracleParameter("ID", idDocument),
                };

                // The UPDATE goes through SelectRegisters; the result is ignored and only the
                // side effect counts.
                dao.SelectRegisters(queryUpdateRegister, parameters);

                _log.Info("Realizado com sucesso a alteração do status do registro Id: '{0}', para status 'Processado'", idDocument);
            }
            catch (Exception exception)
            {
                _log.Info("Erro ao alterar o status do registro para processado. IdDocumento: {0}, Query: {1}. Erro - {2}",
                    idDocument, queryUpdateRegister, exception.Message);
                _log.Error("Erro ao alterar o status do registro para processado. IdDocumento: {0}, Query: {1}. Erro - {2}",
                    idDocument, queryUpdateRegister, exception);
            }
            finally
            {
                // Closing here means the next sent row needs a new helper, which the caller
                // builds.
                dao.CloseConnection();
            }
        }

        private DataSet SelectSqlServerDocumentsForProcessing(Config.Process process, SQLHelper daoSqlServer, string querySqlServerSelectRegisters)
        {
            DataSet dataSet = null;
            try
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("OWNERNAME", process.OwnerName),
                    new SqlParameter("KIND", process.Kind)
                };

                // On failure the method returns null, and the caller skips the row loop but still
                // closes the connection.
                dataSet = daoSqlServer.SelectRegisters(querySqlServerSelectRegisters, parameters);
            }
            catch (Exception exception)
            {
                _log.Info("Erro ao selecionar os documentos para processamento. Kind: {0}, Query: {1}. Erro - {2}",
                    process.Kind, querySqlServerSelectRegisters, exception.Message);
                _log.Error("Erro ao selecionar os documentos para processamento. Kind: {0}, Query: {1}. Erro - {2}",
                    process.Kind, querySqlServerSelectRegisters, exception);
            }

            return dataSet;
        }

        private void UpdateSqlServerProcessedDocument(string idDocument, SQLHelper daoSqlServer, string querySqlServerUpdateRegister)
        {
            try
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("ID", idDocument),
                };

                // Like the Oracle path, the UPDATE goes through SelectRegisters and only its side
                // effect matters.
                daoSqlServer.SelectRegisters(querySqlServerUpdateRegister, parameters);

                _log.Info("Realizado com sucesso a alteração do status do registro Id: '{0}', para status 'Processado'", idDocument);
            }
            catch (Exception exception)
            {
                _log.Info("Erro ao alterar o status do registro para processado. IdDocumento: {0}, Query: {1}. Erro - {2}",
                    idDocument, querySqlServerUpdateRegister, exception.Message);
                _log.Error("Erro ao alterar o status do registro para processado. IdDocumento: {0}, Query: {1}. Erro - {2}",
                    idDocument, querySqlServerUpdateRegister, exception);
            }
        }
    }
}
