/*
 * Configures an NServiceBus endpoint in one call. It limits assembly scanning to filtered DLLs in
 * the application base directory and sets in-memory persistence, MSMQ transport, Newtonsoft JSON
 * serialization with a compression mutator, recoverability, log4net and a critical-error action.
 * It then routes messages by assembly to the given endpoint name. Every setting is applied to the
 * passed configuration object, so this must run before that configuration is used to start the
 * endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using torrelio.MicroFlow.Core.NServiceBus;
using torrelio.MicroFlow.Model.Database;
using NServiceBus;
using NServiceBus.MessageMutator;
using Newtonsoft.Json;
using ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling;
using TypeNameHandling = Newtonsoft.Json.TypeNameHandling;

namespace torrelio.MicroFlow.Core
{
    public class EndpointConfig
    {
        public void Customize(global::NServiceBus.EndpointConfiguration endpointConfiguration, string endpointName, bool ownerEndpoint)
        {
            var scanner = endpointConfiguration.AssemblyScanner();
            // With ThrowExceptions off, an assembly that fails to load during scanning is skipped
            // instead of aborting startup.
            scanner.ThrowExceptions = false;
            scanner.ExcludeAssemblies("netstandard");
            scanner.ExcludeAssemblies("Oracle.ManagedDataAccess.dll");

            var excludePatterns = new List<string>
            {
                "WebServiceReflector*"
            };

            var dir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var fileName in Directory.EnumerateFiles(dir, "*.dll").Select(Path.GetFileName))
            {
                foreach (var pattern in excludePatterns)
                {
                    // Patterns are regular expressions matched anywhere in the file name, ignoring
                    // case. "WebServiceReflector*" therefore excludes any DLL whose name contains
                    // "WebServiceReflecto" followed by zero or more "r". The break stops at the
                    // first matching pattern, so each file is excluded once.
                    if (Regex.IsMatch(fileName, pattern, RegexOptions.IgnoreCase))
                    {
                        scanner.ExcludeAssemblies(fileName);
                        break;
                    }
                }
            }

            // These two switches keep scanning to the DLLs in the base directory filtered above.
            // Other assemblies loaded in the AppDomain and DLLs in subfolders are not scanned.
            scanner.ScanAppDomainAssemblies = false;
            scanner.ScanAssembliesInNestedDirectories = false;

            endpointConfiguration.EnableInstallers();

            //persistence
            endpointConfiguration.UsePersistence<InMemoryPersistence>();

            endpointConfiguration.SendFailedMessagesTo("error");

            //Configure 10 minutes to wait on timeout outages
            endpointConfiguration.TimeToWaitBeforeTriggeringCriticalErrorOnTimeoutOutages(TimeSpan.FromSeconds(600));

            endpointConfiguration.LicensePath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"License.xml"));

            //Define serializer
            endpointConfiguration.UseSerialization<global::NServiceBus.NewtonsoftSerializer>().Settings(new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.None,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            });

            endpointConfiguration.RegisterMessageMutator(new TransportMessageCompressionMutator());
            var transport = endpointConfiguration.UseTransport<MsmqTransport>();

            // Messages sent while handling a received message are committed or rolled back
            // together with that receive.
            transport.Transactions(TransportTransactionMode.SendsAtomicWithReceive);

            endpointConfiguration.LimitMessageProcessingConcurrencyTo(10);

            var recoverability = endpointConfiguration.Recoverability();
            recoverability.Immediate(
                immediate =>
                {
                    // Zero immediate retries means a failing message is not retried in place and
                    // moves straight on through recoverability.
                    immediate.NumberOfRetries(0);
                });

            // ConfigureAndWatch reloads the log4net settings whenever defaultlogfile.xml changes
            // on disk.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "defaultlogfile.xml")));

            endpointConfiguration.DefineCriticalErrorAction(
                onCriticalError: (context) =>
                {
                    var fatalMessage = $"Critical error shutting down:'{context.Error}'.";
                    // FailFast ends the process at once, so the return below is never reached. It
                    // is there only to satisfy the delegate's Task signature.
                    Environment.FailFast(fatalMessage, context.Exception);

                    return System.Threading.Tasks.Task.CompletedTask;
                });


            // Every message type defined in the chosen type's assembly is sent to endpointName.
            // Owner endpoints route the MicroFlowProcess assembly, and all others route the
            // MicroFlowInputProcess assembly.
            if (ownerEndpoint)
                transport.Routing().RouteToEndpoint(typeof(MicroFlowProcess).Assembly, endpointName);
            else
                transport.Routing().RouteToEndpoint(typeof(MicroFlowInputProcess).Assembly, endpointName);
        }
    }
}
