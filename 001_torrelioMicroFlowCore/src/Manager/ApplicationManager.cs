/*
 * Holds the engine's process-wide state: the XML configuration, the component types found in
 * loaded assemblies, the logs and the started NServiceBus endpoints. Start expands each workflow's
 * component file with its parameters and then starts the input and owner endpoints on two threads.
 * The input thread waits on a TaskCompletionSource until the owner thread has registered every
 * owner endpoint. Only then do handlers that call GetOwnerEndpoint start receiving input. The
 * owner thread then starts the schedule thread through ThreadManager.
 */
using NServiceBus;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using torrelio.MicroFlow.Model.Config;
using torrelio.MicroFlow.Util;
using torrelio.MicroFlow.Logging;
using LogHelper = torrelio.MicroFlow.Logging.LogHelper;
using torrelio.MicroFlow.Core.Schedule;
using torrelio.MicroFlow.Core.MonitorDocuments;

namespace torrelio.MicroFlow.Core.Manager
{
    public static class ApplicationManager
    {
        /// <summary>
        /// Reading the log forces Log, which first registers one log per owner from the
        /// configuration.
        /// </summary>
        private static LogHelper _log { get => Log.Value; }

        /// <summary>
        /// Loads and deserializes MicroFlowConfig.xml on first use; later reads return the same
        /// object.
        /// </summary>
        private static Lazy<MicroFlowConfig> _config = new Lazy<MicroFlowConfig>(() =>
        {
            var xmlConfigFile = FileHelper.LoadConfiguration("MicroFlowConfig.xml");
            var config = XmlHelper.XmlDeserialize<MicroFlowConfig>(xmlConfigFile);

            return config;
        });

        /// <summary>
        /// Scans every assembly that ComponentHelper loads for types assignable to IComponent and
        /// keys each one by its component name. Two types with the same name make Dictionary.Add
        /// throw, which fails the lazy value.
        /// </summary>
        private static Lazy<Dictionary<string, Type>> _components = new Lazy<Dictionary<string, Type>>(() =>
        {
            var componentInstances = new Dictionary<string, Type>();

            var allAssemblies = ComponentHelper.LoadAllBinDirectoryAssemblies();

            _log.Info("Componentes encontrados na Engine:");

            foreach (var assembly in allAssemblies)
            {
                var baseType = typeof(Model.Interface.IComponent);
                var componentTypes = ComponentHelper.GetLoadableTypes(assembly).Where(baseType.IsAssignableFrom).ToList();

                if (componentTypes.Count <= 0)
                    continue;

                foreach (var component in componentTypes)
                {
                    _log.Info("Componente: {0}", ComponentHelper.GetComponentName(component));
                    componentInstances.Add(ComponentHelper.GetComponentName(component), component);
                }
            }

            return componentInstances;
        });

        /// <summary>
        /// Building the engine log also forces the configuration to load, because the owner logs
        /// are registered from it.
        /// </summary>
        public static Lazy<LogHelper> Log = new Lazy<LogHelper>(() =>
        {
            LogManager.RegisterLogsByOwners(_config.Value);
            return LogManager.GetLog("engine");
        });


        /// <summary>
        /// Holds the shared "owners" endpoint plus one entry per owner that has a custom endpoint,
        /// keyed by owner name. It is filled by StartOwnerEndpoint on its own thread, and the input
        /// endpoint starts only once it is full.
        /// </summary>
        private static Lazy<IDictionary<string, IEndpointInstance>> _ownerEndpoints = new Lazy<IDictionary<string, IEndpointInstance>>(() => new Dictionary<string, IEndpointInstance>());

        /// <summary>
        /// Completed once by StartOwnerEndpoint; StartInputEndpoint awaits it before starting the
        /// input endpoint.
        /// </summary>
        private static readonly TaskCompletionSource<bool> _ownerEndpointsStarted = new TaskCompletionSource<bool>();

        /// <summary>
        /// Filled by GetConnectionString with the first connection string it finds.
        /// </summary>
        public static string ConnectionString { get; set; }

        public static string DatabaseType { get; set; }

        public static MicroFlowConfig Config { get => _config.Value; }


        /// <summary>
        /// Owners with no custom endpoint share the "owners" endpoint. Every key is in place before
        /// the input endpoint starts handling documents.
        /// </summary>
        public static IEndpointInstance GetOwnerEndpoint(Owner owner)
        {
            if (string.IsNullOrEmpty(owner.CustomEndpoint))
                return _ownerEndpoints.Value["owners"];
            else
                return _ownerEndpoints.Value[owner.Name];
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public static Type GetComponentByName(string componentName)
        {
            return _components.Value[componentName];
        }

        public static void Start()
        {
            HB.Heartbeat.Instance.Initialize(
                assetName: "Microflow",
                assetType: "Engine",
                assetVersion: _config.Value.Version,
                assetDescription: _config.Value.Description,
                assetCustomer: _config.Value.CustomerName);
            HB.Heartbeat.Instance.SendMessage("Serviço inicializado", HB.Core.Model.MessageSeverity.INFO);
            HB.Heartbeat.Instance.SendMessage($"Xml de configuração do core: '{XmlHelper.XmlSerialize<MicroFlowConfig>(_config.Value, false, false)}'", HB.Core.Model.MessageSeverity.INFO);

            // Runs before either endpoint thread starts, so every workflow already has its
            // components when the first message arrives.
            LoadConfigParameters();


            var inputThread = new System.Threading.Thread(new System.Threading.ThreadStart(StartInputEndpoint));
            var ownerThread = new System.Threading.Thread(new System.Threading.ThreadStart(StartOwnerEndpoint));

            inputThread.Start();
            ownerThread.Start();

            var documentMonitor = new DocumentMonitor();

            documentMonitor.Start();

        }

        /// <summary>
        /// Each workflow's component file is read as text, and every "[Name]" placeholder is
        /// replaced with the HTML-encoded parameter value. Encoding turns characters such as &amp;
        /// and &lt; into entities, which keeps the XML parseable. Workflow parameters are applied
        /// before owner parameters, so a name defined in both takes the workflow's value. For
        /// example, workflow Url=a and owner Url=b leave "a", because the placeholder is already
        /// gone when the owner value is applied.
        /// </summary>
        private static void LoadConfigParameters()
        {
            foreach (var owner in _config.Value.Owners)
            {
                foreach (var workFlow in owner.WorkFlows)
                {
                    var workFlowConfig = FileHelper.LoadConfiguration(workFlow.ComponentsFileName);

                    foreach (var defaultParam in workFlow.ConfigParameters)
                    {
                        workFlowConfig = workFlowConfig.Replace($"[{defaultParam.Name}]", WebUtility.HtmlEncode(defaultParam.Value));
                    }

                    foreach (var param in owner.ConfigParameters)
                    {
                        workFlowConfig = workFlowConfig.Replace($"[{param.Name}]", WebUtility.HtmlEncode(param.Value));
                    }

                    var workFlowComponent = XmlHelper.XmlDeserialize<WorkFlowComponents>(workFlowConfig);

                    workFlow.Component = workFlowComponent.Components;
                }
            }
        }

        public static void Stop()
        {
            HB.Heartbeat.Instance.SendMessage("Serviço finalizado", HB.Core.Model.MessageSeverity.INFO);
            _log.Info("Parando o InputProcess e todos os Owners.");
            
            // Stops the threads registered with ThreadManager, which include the schedule thread
            // started by StartOwnerEndpoint.
            ThreadManager.Instance.StopAllThreads();
        }

        private static async void StartInputEndpoint()
        {
            _log.Info("Iniciando InputProcess");
            var endpointName = $"torrelio.microflow";

            var inputEndpointConfiguration = new EndpointConfiguration(endpointName);
            _log.Info("Endpoint criado com sucesso. Iniciando configuração...");

            new EndpointConfig().Customize(inputEndpointConfiguration, endpointName, false);

            _log.Info("Aguardando configuração...");

            // Holds the input endpoint back until every owner endpoint is registered, so
            // MessageInputHandler's GetOwnerEndpoint calls find their keys.
            await _ownerEndpointsStarted.Task.ConfigureAwait(false);
            await Endpoint.Start(inputEndpointConfiguration).ConfigureAwait(false);

            _log.Info("Incialização do InputProcess finalizada.");

        }

        /// <summary>
        /// Starts the shared owners endpoint, then one endpoint per owner with a CustomEndpoint,
        /// named "torrelio.microflow.&lt;CustomEndpoint&gt;". The schedule thread starts only after
        /// every owner endpoint has come up.
        /// </summary>
        private static async void StartOwnerEndpoint()
        {
            _log.Info("Iniciando OwnerProcess");
            var endpointName = $"torrelio.microflow.owners";

            var endpointConfig = new EndpointConfiguration(endpointName);
            _log.Info("Endpoint de owner criado com sucesso. Iniciando configuração...");

            new EndpointConfig().Customize(endpointConfig, endpointName, true);

            // The shared endpoint is registered under "owners", the key GetOwnerEndpoint uses for
            // owners without a CustomEndpoint.
            _ownerEndpoints.Value.Add("owners", await Endpoint.Start(endpointConfig).ConfigureAwait(false));

            _log.Info("Aguardando configuração...");

            foreach (var configOwner in _config.Value.Owners)
            {
                _log.Info("Inicializando Owner: '{0}'", configOwner.Name);

                if (!string.IsNullOrEmpty(configOwner.CustomEndpoint))
                {
                    var ownerEndpointName = $"torrelio.microflow.{configOwner.CustomEndpoint}";

                    var ownerEndpointConfig = new EndpointConfiguration(ownerEndpointName);
                    _log.Info("Endpoint de owner criado com sucesso. Iniciando configuração...");

                    new EndpointConfig().Customize(ownerEndpointConfig, ownerEndpointName, true);

                    // Keyed by owner Name, not by CustomEndpoint. Two owners with the same name
                    // make Add throw, and the owners after them are then not started.
                    _ownerEndpoints.Value.Add(configOwner.Name, await Endpoint.Start(ownerEndpointConfig).ConfigureAwait(false));
                }
                HB.Heartbeat.Instance.SendMessage($"Inicializando Owner: '{configOwner.Name}'", HB.Core.Model.MessageSeverity.INFO);
                LogManager.GetLog(configOwner.Name + configOwner.Id.ToString());
                _log.Info("Owner configurado.");

            }

            _log.Info("Incialização do OwnerProcess finalizada.");
            // Releases the waiting input endpoint. TrySetResult does nothing if the source was
            // already completed.
            _ownerEndpointsStarted.TrySetResult(true);

            _log.Info("Incialização das Schedules.");
            // The schedule thread is registered and started only after all owner endpoints exist.
            var schedule = new ScheduleProcess("Schedule");

            ThreadManager.Instance.AddThread(schedule);
            ThreadManager.Instance.StartThread(schedule.GetName());
        }

        /// <summary>
        /// Owners are checked in configuration order. The first one with a parameter named
        /// SQLSERVERCONNECTIONSTRING or ORACLECONNECTIONSTRING supplies the value, which is also
        /// stored in ConnectionString. If no owner has either parameter, an ArgumentException is
        /// thrown.
        /// </summary>
        public static string GetConnectionString()
        {
            foreach (var owner in _config.Value.Owners)
            {
                var config = owner.ConfigParameters.FirstOrDefault(p => p.Name == "SQLSERVERCONNECTIONSTRING" || p.Name == "ORACLECONNECTIONSTRING");

                if (config != null)
                {
                    ConnectionString = config.Value;
                    return ConnectionString;
                }
            }

            throw new ArgumentException("ConnectionString não encontrada.");
        }
    }
}
