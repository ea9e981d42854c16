/*
 * Boots the agent by reading the local configuration file and starting logging, then, on a
 * separate thread, downloading the full configuration from the web service and starting one send
 * and one return worker per owner. The singleton's _config is replaced by the downloaded document
 * before any worker is built, and each worker's constructor reads it back through Config, so
 * worker creation must follow the download. A background watchdog asks ThreadManager every 30
 * seconds to restart workers that have stopped, and Stop asks ThreadManager to stop them all.
 */
using torrelio.MicroFlow.Agent.Core.Config;
using torrelio.MicroFlow.Agent.Core.Process;
using torrelio.MicroFlow.Core.Manager;
using torrelio.MicroFlow.Logging;
using LogHelper = torrelio.MicroFlow.Logging.LogHelper;
using torrelio.MicroFlow.Util;
using System;
using System.Net;
using System.Threading;
using System.Linq;

namespace torrelio.MicroFlow.Agent.Core.Manager
{
    public class ApplicationManager
    {
        private static readonly object Lock = new object();
        private static ApplicationManager _instance;
        private MicroFlowAgent _config;
        private LogHelper _log;

        public static ApplicationManager Instance
        {
            get
            {
                // The lock makes concurrent first calls share one instance instead of each
                // creating its own.
                lock (Lock)
                {
                    if (_instance == null)
                    {
                        _instance = new ApplicationManager();
                    }
                    return _instance;
                }
            }
        }

        public MicroFlowAgent Config => _config;

        public void Start()
        {
            // This class reads WSUrl, OwnerId, ProxyConfiguration and LogLevel from the local
            // file; the downloaded document later replaces everything except WSUrl.
            var strConfigFile = FileHelper.LoadConfiguration("MicroFlowAgentConfig.xml");
            _config = XmlHelper.XmlDeserialize<MicroFlowAgent>(strConfigFile);

            // Procurar configurações de proxy de saida
            if (_config.ProxyConfiguration != null)
            {
                var wp = new WebProxy();
                var url = new Uri(_config.ProxyConfiguration.URL);
                wp.Address = url;
                if (!string.IsNullOrEmpty(_config.ProxyConfiguration.User) && !string.IsNullOrEmpty(_config.ProxyConfiguration.Password))
                    wp.Credentials = new NetworkCredential(_config.ProxyConfiguration.User, _config.ProxyConfiguration.Password);
            }

            // Inicia Log
            LogManager.RegisterLogAgent(_config.LogLevel, null);
            // The first registration passes no owner names because they are known only after the
            // download, so only this agent log is available until then.
            _log = LogManager.GetLog("agent");
            _log.Info("Iniciando o Agent");

            // Thread para buscar as configurações no Fluxos
            var threadGetConfiguration = new Thread(InitializeConfigurationAndStart);
            // Start returns at once; the download may retry for a long time and would otherwise
            // block the caller.
            threadGetConfiguration.Start();

            // Iniciar watchdog para reiniciar threads caídas
            StartWatchdog();
        }

        /// <summary>
        /// Estabelece comunição com o Fluxos e busca a configuração disponivel
        /// </summary>
        private void InitializeConfigurationAndStart()
        {
            // Obter configurações de execução
            GetAgentConfiguration();

            // Registra os loggers para os processos que estão sendo executados
            LogManager.RegisterLogAgent(_config.LogLevel, _config.AgentOwnerConfigurations
                .Select(aoc => $"{aoc.OwnerId}_{ aoc.SendProcesses.Concat(aoc.ReturnProcesses).FirstOrDefault()?.OwnerName }").ToList());

            // Inicializar processos de envio e retorno de acordo com o número de ownerids configurados
            ExecuteOwnersProcess();
        }

        /// <summary>
        /// Retries every 5 seconds with no limit until a reply arrives and both XML layers parse,
        /// so the worker threads never start while the service is unreachable.
        /// </summary>
        private void GetAgentConfiguration()
        {
            while (true)
            {
                try
                {
                    _log.Info("Iniciando o busca do XML de configuração");

                    var ws = new WSMicroFlow.Service { Url = _config.WSUrl };

                    if (_config.ProxyConfiguration != null)
                    {
                        _log.Info("Configurando proxy");

                        var wp = new WebProxy();
                        var url = new Uri(_config.ProxyConfiguration.URL);
                        wp.Address = url;
                        if (!string.IsNullOrEmpty(_config.ProxyConfiguration.User) && !string.IsNullOrEmpty(_config.ProxyConfiguration.Password))
                            wp.Credentials = new NetworkCredential(_config.ProxyConfiguration.User, _config.ProxyConfiguration.Password);

                        ws.Proxy = wp;

                        // This sets the process-wide default proxy, so other WebRequest traffic in
                        // the agent also goes through it.
                        WebRequest.DefaultWebProxy = wp;
                    }

                    _log.Info("Buscando xml com os OwnerIds {0}", _config.OwnerId);
                    var messageXml = ws.GetConfig(_config.OwnerId);
                    _log.Info("XML de configuração recebido.");

                    var messageReturn = XmlHelper.XmlDeserialize<Model.Process.MicroFlowMessageReturn>(messageXml);
                    // The reply's AdditionalData holds a whole MicroFlowAgent document; a parse
                    // failure in either layer falls into the catch and is retried.
                    var configuration =
                        XmlHelper.XmlDeserialize<MicroFlowAgent>(messageReturn.AdditionalData.ToString());
                    // WSUrl is carried over from the local file, while every other field,
                    // including OwnerId, proxy, log level and owners, now comes from the service.
                    configuration.WSUrl = _config.WSUrl;
                    _config = configuration;

                    _log.Debug("Realizado a captura das informações de configuração do Agent.");

                    break;
                }
                catch (Exception exception)
                {
                    _log.Debug("Erro ao capturar as informações de configuração do Agent. Tentando novamente. {0}", exception.Message);
                    _log.Error("Erro ao capturar as informações de configuração do Agent. Tentando novamente. {0}", exception);

                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Executar os processos de envio e retorno de acordo com o numero de ownerIds
        /// </summary>
        private void ExecuteOwnersProcess()
        {
            // With an empty owner list no worker starts, though the watchdog still runs.
            foreach (var owner in _config.AgentOwnerConfigurations)
            {
                // This name must match the one registered after the download; OwnerId 7 whose
                // first process has OwnerName North gives 7_North, and an owner with no processes
                // gives 7_.
                var ownerName = string.Format("{0}_{1}", owner.OwnerId,
                    owner.SendProcesses.Concat(owner.ReturnProcesses).FirstOrDefault()?.OwnerName);
                var log = LogManager.GetLog(ownerName);

                //Processo de envio
                var nameProcessSend = "Send_" + owner.OwnerId;
                _log.Info("Executando processo de envio do Web Service.");
                // The configured Timer is used only when it exceeds the floor, so sending never
                // runs more often than every 30 seconds.
                var timerSendProcess = owner.Timer >= 30000 ? owner.Timer : 30000;
                var sendProcess = new SendProcess(nameProcessSend, owner.SendProcesses, timerSendProcess, log);
                // The worker is added before it is started because StartThread refers to it by the
                // thread name, Send_ or Return_ followed by the OwnerId.
                ThreadManager.Instance.AddThread(sendProcess);
                ThreadManager.Instance.StartThread(sendProcess.GetName());

                //Processo de retorno
                var nameProcessReturn = "Return_" + owner.OwnerId;
                _log.Info("Executando processo de retorno do Web Service.");
                // Returns use a 60 second floor, twice the floor for sends.
                var timerReturnProcess = owner.Timer >= 60000 ? owner.Timer : 60000;
                var returnProcess = new ReturnProcess(nameProcessReturn, owner.ReturnProcesses, timerReturnProcess, log);
                ThreadManager.Instance.AddThread(returnProcess);
                ThreadManager.Instance.StartThread(returnProcess.GetName());
            }
        }

        /// <summary>
        /// Thread de monitoramento de threads mortas. Verifica a cada 30s se há alguma thread que parou
        /// de executar por algum motivo e inicia novamente
        /// </summary>
        private void StartWatchdog()
        {
            // The sleep comes first, so the first check happens 30 seconds after Start.
            var watchdogThread = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(30000);
                    ThreadManager.Instance.MonitorAndRestartDeadThreads();
                }
            })
            {
                // As a background thread, the watchdog does not keep the process alive once the
                // foreground threads end.
                Name = "Watchdog",
                IsBackground = true
            };
            watchdogThread.Start();
        }

        public void Stop()
        {
            _log.Info("Parando o agent");
            ThreadManager.Instance.StopAllThreads();
        }
    }
}
