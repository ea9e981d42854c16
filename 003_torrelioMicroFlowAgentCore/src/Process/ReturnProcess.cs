/*
 * Runs a worker thread that repeatedly asks the web service for pending return documents for each
 * configured process and stores each document as a file, a database row, or both. Execute loops
 * while Executing is true and, for each process, calls ExecuteDirectoryProcess when a directory
 * config exists and ExecuteDatabaseProcess when a database config exists. Each of those calls
 * GetWsReturn on its own, so a process with both configs makes two web-service calls per cycle.
 * GetWsReturn chains CreateMessageWS, ExecuteWS and two XML deserializations, and turns every
 * failure into an empty DataList. Document content arrives as Base64 and is decoded as UTF-8
 * before it is stored.
 */
using torrelio.MicroFlow.Agent.Core.Config;
using torrelio.MicroFlow.Agent.Core.Manager;
using torrelio.MicroFlow.Agent.Core.WSMicroFlow;
using torrelio.MicroFlow.Data.Oracle;
using torrelio.MicroFlow.Data.SQLServer;
using torrelio.MicroFlow.Logging;
using LogHelper = torrelio.MicroFlow.Logging.LogHelper;
using torrelio.MicroFlow.Model.Interface;
using torrelio.MicroFlow.Model.Process;
using torrelio.MicroFlow.Util;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace torrelio.MicroFlow.Agent.Core.Process
{

    /// <summary>
    /// This class contains all required methods to process a return process.
    /// </summary>
    public class ReturnProcess : IThreadProcess
    {
        #region FIELDS

        /// <summary>
        /// Runs Execute. It is created in the constructor but only begins running when Start is
        /// called.
        /// </summary>
        private readonly Thread
            _processThread; // Represents Thread Process - Contém todas as definições das threads utilizadas para criar o processo.

        /// <summary>
        /// Agent-wide settings taken from ApplicationManager at construction. They supply the
        /// web-service URL, the proxy, and the OwnerId shown in message-creation error logs.
        /// </summary>
        private readonly Config.MicroFlowAgent
            _config; // Represents Config - Contém todas as definições de configurações definidas no arquivo config.xml do diretório principal.

        /// <summary>
        /// Processes handled in list order on every cycle of Execute.
        /// </summary>
        private List<Config.Process> _configReturnProcesses;

        private LogHelper _log;

        /// <summary>
        /// Pause in milliseconds between cycles, passed straight to Thread.Sleep.
        /// </summary>
        private int _timer;

        #endregion

        #region CONTRUCTOR

        /// <summary>
        /// Marked volatile so the worker thread sees the write made by Stop from another thread. It
        /// is checked only at the top of each cycle.
        /// </summary>
        public volatile bool Executing = true;

        public ReturnProcess(string name, List<Config.Process> configReturnProcesses, int timer,
            LogHelper log)
        {
            // The thread is not started here. Calling Start a second time makes Thread.Start throw
            // ThreadStateException.
            _processThread = new Thread(Execute) { Name = name };
            _config = ApplicationManager.Instance.Config;
            _configReturnProcesses = configReturnProcesses;
            _timer = timer;
            _log = log;
        }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// This method returns the name of the current thread.
        /// </summary>
        /// <returns></returns>
        public string GetName()
        {
            return _processThread.Name;
        }

        /// <summary>
        /// This method initializes the thread.
        /// </summary>
        public void Start()
        {
            _processThread.Start();
        }

        /// <summary>
        /// This method stops the running thread.
        /// </summary>
        public void Stop()
        {
            // Neither interrupts nor joins the thread. The current pass, including its sleeps and
            // the final _timer sleep, completes before the loop sees the flag and exits.
            Executing = false;
        }

        /// <summary>
        /// This method returns the current thread status.
        /// </summary>
        public ThreadState CheckState()
        {
            // Lets the caller observe values such as Unstarted, WaitSleepJoin or Stopped.
            return _processThread.ThreadState;
        }

        /// <summary>
        /// This method performs the process to create files in the configured directory for Directory and Both configurations and inserts the result into the return table in the database, for Database and Both configurations;
        /// using the reply consumed from the Return Web Service.
        /// </summary>
        public void Execute()
        {
            while (Executing)
            {
                try
                {
                    foreach (var process in _configReturnProcesses)
                    {
                        // The per-process try means an exception in one process is logged and the
                        // next process still runs in the same cycle.
                        try
                        {
                            if (process.DirectoryConfig != null)
                            {
                                ExecuteDirectoryProcess(process);
                            }

                            if (process.DatabaseConfig != null)
                            {
                                ExecuteDatabaseProcess(process);
                            }
                        }
                        catch (Exception e)
                        {
                            _log.Info($"Erro ao executar processo de retorno '{process.Kind}'. Erro - {e.Message}");
                            _log.Error($"Erro ao executar processo de retorno '{process.Kind}'. Erro - {e}");
                        }

                        // Runs after every process, whether it succeeded or failed. With 4
                        // processes a cycle lasts at least 4 × 3000 = 12000 ms before the _timer
                        // wait.
                        Thread.Sleep(3000);
                    }
                }
                catch (Exception e)
                {
                    // Reached only by exceptions outside the per-process try, such as a null
                    // process list. The loop then continues with the normal wait.
                    _log.Info($"Erro inesperado no loop de retorno. Erro - {e.Message}");
                    _log.Error($"Erro inesperado no loop de retorno. Erro - {e}");
                }

                _log.Info("Aguardando {0} milissegundos antes da próxima execução.", _timer);
                // Also runs after Stop was called during the pass, so shutdown can take up to
                // _timer extra milliseconds.
                Thread.Sleep(_timer);
            }
        }

        /// <summary>
        /// This method performs the process to insert documents in the configured directory.
        /// </summary>
        private void ExecuteDirectoryProcess(torrelio.MicroFlow.Agent.Core.Config.Process process)
        {
            _log.Info("[Return] - Efetuando comunicação com o WebService. OwnerId: {0}, Kind: {1}", process.OwnerId,
                process.Kind);
            // GetWsReturn returns an empty DataList on every handled failure, so a failed call
            // simply writes nothing.
            DataList dataList = GetWsReturn(process); // Consume the Web Service.

            if (dataList.DataInfo.Count > 0)
                _log.Info($"Foram encontrados {dataList.DataInfo.Count} arquivos para processamento.");

            foreach (var item in dataList.DataInfo)
            {
                // Invalid Base64 throws FormatException here. It escapes to the per-process catch
                // in Execute, so the remaining items of this batch are not written in this pass.
                var document = Encoding.UTF8.GetString(Convert.FromBase64String(item.Content.ToString()));
                // The file name is built by FileHelper from the configured pattern and the decoded
                // document. It may contain backslash-separated subfolders.
                var saveNamePattern = FileHelper.GetNameFilePattern(process.DirectoryConfig.SaveNamePattern, document);

                string
                    outputFile =
                        Path.Combine(process.DirectoryConfig.Path,
                            saveNamePattern); // Captures the path of the directory where the return document will be saved.

                // The item is skipped when the resolved name lands outside the configured folder.
                // For example, Path "C:\ret" with name "..\x.xml" resolves to "C:\x.xml", which
                // does not start with "C:\ret\".
                if (!IsInsideDirectory(process.DirectoryConfig.Path, outputFile))
                {
                    _log.Info($"Nome de arquivo fora do diretório configurado: '{saveNamePattern}'. Kind: {process.Kind}");
                    continue;
                }

                // Subfolders in the name must exist before writing. Directory.CreateDirectory also
                // creates any missing intermediate levels.
                if (saveNamePattern.Contains("\\"))
                    CreateDirectory(Directory.GetParent(outputFile).FullName);

                // Failures here are logged and swallowed by CreateDirectory, so a missing folder
                // shows up only as a write error on the next line.
                CreateDirectory(process.DirectoryConfig.Path);
                // File.WriteAllText replaces an existing file with the same name. Write errors are
                // logged and swallowed, so the next item is still processed.
                WriteAllText(outputFile, document);

                _log.Info($"Adicionado com sucesso o documento no diretório: {outputFile}");
                _log.Debug($"Adicionado com sucesso o documento no diretório: {outputFile} com o conteúdo: '{document}'");
            }
        }

        /// <summary>
        /// GetFullPath resolves ".." segments in both paths before comparing. The trailing
        /// separator added to the base keeps "C:\ret" from matching a sibling such as
        /// "C:\return\a.xml". An empty base means the current directory, and the comparison ignores
        /// case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string filePath)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                                  .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                              Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Errors are logged and not rethrown, so callers continue regardless of the outcome.
        /// </summary>
        private void CreateDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    _log.Info($"Criado o diretório: {path}");
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception e)
            {
                _log.Info($"Erro ao criar o diretório configurado. Diretório: {path}");
                _log.Error($"Erro ao criar o diretório configurado. Diretório: {path}, Erro: {e}");
            }
        }

        /// <summary>
        /// Errors are logged with the full document content and not rethrown.
        /// </summary>
        private void WriteAllText(string pathDocument, string contentDocument)
        {
            try
            {
                File.WriteAllText(pathDocument,
                    contentDocument); // Creates and writes to the file in the directory configured in the file config.xml.
            }
            catch (Exception e)
            {
                _log.Info(
                    $"Erro ao escrever o conteúdo do documento no diretório: {pathDocument}. Contéudo do documento: '{contentDocument}'. Erro - {e.Message}");
                _log.Error(
                    $"Erro ao escrever o conteúdo do documento no diretório: {pathDocument}. Contéudo do documento: '{contentDocument}'. Erro - {e}");
            }
        }

        /// <summary>
        /// This method get returns of Web Service.
        /// </summary>
        /// <returns>Returns the reply consumed from the Web Service, converting it to an object.</returns>
        private DataList GetWsReturn(torrelio.MicroFlow.Agent.Core.Config.Process process)
        {
            string messageWS = CreateMessageWS(process); // Creates the message that will be passed to the Web Service.
            // An empty message means CreateMessageWS already failed and logged the error, so the
            // web service is not called.
            if (string.IsNullOrEmpty(messageWS)) return new DataList();
            string result = ExecuteWS(messageWS); // Gets the return message from the Web Service.

            // Null here means ExecuteWS caught and logged a failed call.
            if (string.IsNullOrEmpty(result)) return new DataList();

            MicroFlowMessageReturn xml =
                XmlHelper.XmlDeserialize<MicroFlowMessageReturn>(
                    result); // Transforms the string received in the Web Service Service message into an object.

            // Covers both a reply that deserialized to nothing and a reply that lacks
            // AdditionalData.
            if (xml?.AdditionalData == null)
            {
                _log.Info($"Retorno do Web Service sem AdditionalData. Kind: {process.Kind}");
                return new DataList();
            }

            // AdditionalData carries a nested XML document, which is deserialized a second time
            // into the list of documents.
            var value = XmlHelper.XmlDeserialize<DataList>(xml.AdditionalData.ToString()) ?? new DataList();

            return value;
        }

        /// <summary>
        /// This method creates the messagem that will be passed to Web Service parameter.
        /// </summary>
        /// <returns>Returns the string of the created message.</returns>
        public string CreateMessageWS(torrelio.MicroFlow.Agent.Core.Config.Process process)
        {
            // int.Parse throws on an empty or non-numeric QuantityDocumentsToReturn such as "abc".
            // The catch then logs the error and the method returns an empty string, so nothing is
            // fetched for that process this cycle.
            MicroFlowMessage message = null;
            string result = string.Empty;
            try
            {
                message = new MicroFlowMessage
                {
                    OwnerId = process.OwnerId,
                    Kind = process.Kind,
                    Quantity = int.Parse(
                        process.QuantityDocumentsToReturn) // Creates the Web Service message with the settings defined in config.xml.
                };
                result = XmlHelper.XmlSerialize<MicroFlowMessage>(message, true, false);
            }
            catch (Exception e)
            {
                _log.Info(
                    $"Erro ao criar a messagem para o Web Service. Ownerd ID: {_config.OwnerId}, Kind: {process.Kind}. Erro - {e.Message}");
                _log.Error(
                    $"Erro ao criar a messagem para o Web Service. Ownerd ID: {_config.OwnerId}, Kind: {process.Kind}. Erro - {e}");
            }

            return result;
        }

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// This method executes the Web Service with the message generated.
        /// </summary>
        /// <returns>Returns the reply of the Web Service, or null when the call fails.</returns>
        private string ExecuteWS(string messageWS)
        {
            // Stays null when anything in the try throws, which GetWsReturn treats as "no
            // documents".
            string result = null;
            try
            {
                // A new client is created per call. Setting Url replaces the default address that
                // the generated constructor reads from Settings.
                Service ws =
                    new Service { Url = _config.WSUrl }; // Creates a Web Service instance with the WSUrl configured.

                if (_config.ProxyConfiguration != null)
                {
                    var wp = new WebProxy();

                    // A malformed proxy URL makes the Uri constructor throw. The catch below logs
                    // it and the method returns null.
                    var uri = new Uri(_config.ProxyConfiguration.URL);
                    wp.Address = uri;

                    // Credentials are attached only when both user and password are non-empty.
                    // Otherwise the proxy is used without credentials.
                    if (!string.IsNullOrEmpty(_config.ProxyConfiguration.User) &&
                        !string.IsNullOrEmpty(_config.ProxyConfiguration.Password))
                        wp.Credentials =
                            new NetworkCredential(_config.ProxyConfiguration.User, _config.ProxyConfiguration.Password);

                    ws.Proxy = wp;
                    // This also replaces the process-wide default proxy, which affects other
                    // WebRequest-based calls in the application.
                    WebRequest.DefaultWebProxy = wp;
                }


                result = ws.Return(messageWS);
            }
            catch (Exception e)
            {
                _log.Info(
                    $"Erro ao executar o retorno do Web Service. Url: {_config.WSUrl}, Message: {messageWS}. Erro - {e.Message}");
                _log.Error(
                    $"Erro ao executar o retorno do Web Service. Url: {_config.WSUrl}, Message: {messageWS}. Erro - {e}");
            }

            return result;
        }

        /// <summary>
        /// Accepts only letters, digits and _ $ # . [ ] ". For example, "dbo.RETURN_TBL" and
        /// "[dbo].[Ret]" pass, while "T; DROP" fails on the space and semicolon. The name is
        /// spliced into the SQL text, so it cannot be bound as a parameter.
        /// </summary>
        private static bool IsValidTableName(string tableName)
        {
            return !string.IsNullOrEmpty(tableName) && Regex.IsMatch(tableName, @"^[A-Za-z0-9_$#.\[\]""]+$");
        }

        private void ExecuteDatabaseProcess(torrelio.MicroFlow.Agent.Core.Config.Process process)
        {
            // Checked once before either provider branch, so an invalid name also skips the
            // web-service call.
            if (!IsValidTableName(process.DatabaseConfig.IntegrationTableName))
            {
                _log.Info($"Nome de tabela de integração inválido: '{process.DatabaseConfig.IntegrationTableName}'. Kind: {process.Kind}");
                return;
            }

            // Provider is matched case-insensitively through ToUpper. Any value other than ORACLE
            // or SQLSERVER does nothing, and a null Provider throws into the per-process catch in
            // Execute.
            if (process.DatabaseConfig.Provider.ToUpper().Equals("ORACLE"))
            {
                // Values use Oracle ":name" bind placeholders. STATUS is always 0 and INSERTDATE
                // comes from the database clock.
                string queryInsertDocument =
                    @"INSERT INTO {0} (OWNERNAME, PROTOCOL, DOCUMENTDATA, STATUS, INSERTDATE) VALUES (:OWNERNAME, :PROTOCOL, :DOCUMENTDATA, 0, CURRENT_TIMESTAMP)";

                queryInsertDocument = string.Format(queryInsertDocument, process.DatabaseConfig.IntegrationTableName);
                _log.Info("[Return] - Efetuando comunicação com o WebService. OwnerId: {0}, Kind: {1}", process.OwnerId,
                    process.Kind);
                DataList dataList = GetWsReturn(process); // Consume the Web Service.

                if (dataList.DataInfo.Count > 0)
                {
                    _log.Info($"Foram encontrados {dataList.DataInfo.Count} arquivos para processamento.");
                }

                foreach (var item in dataList.DataInfo)
                {
                    // Each document opens and closes its own Oracle connection inside
                    // InsertOracleReturnDocuments.
                    InsertOracleReturnDocuments(queryInsertDocument,
                        Encoding.UTF8.GetString(Convert.FromBase64String(item.Content.ToString())), item.Protocol,
                        process); // Insert the responses into the oracle bank.
                }
            }

            if (process.DatabaseConfig.Provider.ToUpper().Equals("SQLSERVER"))
            {
                // Stays null when the reply holds no documents. In that case the insert loop does
                // not run and the close call is skipped.
                SQLHelper daoSqlServer = null;
                string querySqlServerInsertDocument =
                    $"INSERT INTO {process.DatabaseConfig.IntegrationTableName} (OWNERNAME, PROTOCOL, DOCUMENTDATA, STATUS, INSERTDATE) VALUES (@OWNERNAME, @PROTOCOL, @DOCUMENTDATA, 0, GETDATE())";

                _log.Info("[Return] - Efetuando comunicação com o WebService. OwnerId: {0}, Kind: {1}", process.OwnerId,
                    process.Kind);
                DataList dataList = GetWsReturn(process); // Consume the Web Service.

                if (dataList.DataInfo.Count > 0)
                {
                    // One connection is shared by every insert in this batch.
                    daoSqlServer = new SQLHelper(process.DatabaseConfig.ConnectionString);
                    _log.Info($"Foram encontrados {dataList.DataInfo.Count} arquivos para processamento.");
                }

                foreach (var item in dataList.DataInfo)
                {
                    InsertSqlServerReturnDocuments(daoSqlServer, querySqlServerInsertDocument,
                        Encoding.UTF8.GetString(Convert.FromBase64String(item.Content.ToString())), item.Protocol,
                        process); // Insert the responses into the SQLServer bank.
                }

                if (dataList.DataInfo.Count > 0)
                {
                    // Closes the shared connection once after all documents were attempted.
                    daoSqlServer.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Every failure is logged and swallowed, so one bad document does not stop the rest of the
        /// batch.
        /// </summary>
        private void InsertOracleReturnDocuments(string queryInsertDocument, string content, string protocol,
            torrelio.MicroFlow.Agent.Core.Config.Process process)
        {
            OracleHelper daoOracle = null;

            try
            {
                try
                {
                    try
                    {
                        // A failed construction is only logged and leaves daoOracle null. The
                        // SelectRegisters call below then throws, and that exception is caught and
                        // logged as an insert error.
                        daoOracle = new OracleHelper(process.DatabaseConfig.ConnectionString);
                    }
                    catch (Exception e)
                    {
                        _log.Debug($"Erro ao tentar conectar com o banco. Erro - {e.Message}");
                        _log.Error($"Erro ao tentar conectar com o banco. Erro - {e}");
                    }

                    var ls = new List<OracleParameter>
                    {
                        new OracleParameter("OWNERNAME", process.OwnerName),
                        new OracleParameter("PROTOCOL", protocol)
                    };

                    // The document is bound as a CLOB whose size is set to the content length in
                    // characters.
                    var documentData = new OracleParameter("DOCUMENTDATA", OracleDbType.Clob, content.Length);
                    documentData.Direction = ParameterDirection.Input;
                    documentData.Value = content;
                    ls.Add(documentData);

                    // SelectRegisters is called here with the INSERT statement and its parameter
                    // list.
                    daoOracle.SelectRegisters(queryInsertDocument, ls); // Insert the response into the oracle bank.

                    _log.Info($"Inserido com sucesso o documento no banco. Protocolo: '{protocol}'");
                    _log.Debug(
                        $"Inserido com sucesso o documento no banco. Protocolo: '{protocol}', conteúdo do documento: '{content}'");
                }
                catch (Exception e)
                {
                    _log.Info(
                        $"Erro ao inserir o documento no banco. Protocolo: '{protocol}', conteúdo do documento: '{content}', Erro: '{e.Message}'");
                    _log.Error(
                        $"Erro ao inserir o documento no banco. Protocolo: '{protocol}', conteúdo do documento: '{content}', Erro: '{e}'");
                }
            }
            finally
            {
                // Runs on success and on failure. The null-conditional covers the case where the
                // connection was never created.
                daoOracle?.CloseConnection();
            }
        }

        /// <summary>
        /// Uses the connection opened by ExecuteDatabaseProcess and never closes it itself. Errors
        /// are logged at Debug and Error and not rethrown, so the caller's loop moves on to the
        /// next document.
        /// </summary>
        private void InsertSqlServerReturnDocuments(SQLHelper daoSqlServer, string querySqlServerInsertDocument,
            string content, string protocol,
            torrelio.MicroFlow.Agent.Core.Config.Process process)
        {
            try
            {
                // Parameter names match the @OWNERNAME, @PROTOCOL and @DOCUMENTDATA placeholders
                // in the statement, apart from the "@" prefix.
                var ls = new List<SqlParameter>
                {
                    new SqlParameter("OWNERNAME", process.OwnerName),
                    new SqlParameter("PROTOCOL", protocol),
                    new SqlParameter("DOCUMENTDATA", content)
                };

                daoSqlServer.SelectRegisters(querySqlServerInsertDocument,
                    ls); // Insert the response into the SQLServer bank.

                _log.Info($"Inserido com sucesso o documento no banco. Protocolo: '{protocol}'");
                _log.Debug(
                    $"Inserido com sucesso o documento no banco. Protocolo: '{protocol}', conteúdo do documento: '{content}'");
            }
            catch (Exception e)
            {
                _log.Debug(
                    $"Erro ao inserir o documento no banco. Protocolo: '{protocol}', conteúdo do documento: '{content}', Erro: '{e.Message}'");
                _log.Error(
                    $"Erro ao inserir o documento no banco. Protocolo: '{protocol}', conteúdo do documento: '{content}', Erro: '{e}'");
            }
        }

        #endregion
    }
}
