/*
 * Starts the shared system once per run, for the tests that need it. The Lazy start writes the
 * Engine, component and Agent configuration into Home/Config. It then fills folders under a random
 * temp Root with sample documents, picks a free loopback port, and starts the Engine, a Service
 * built from inline Agent-style configuration, and the Agent, in that order. Tests use At and Log
 * to build paths, WaitFor to poll for results, and ReadShared to read files that are still open.
 * Parallel runs are turned off for the whole assembly, because every test shares these files and
 * processes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using torrelio.MicroFlow.Agent.Core.Config;
using torrelio.MicroFlow.Util;
using torrelio.MicroFlow.WebService;
using Xunit;
using EngineManager = torrelio.MicroFlow.Core.Manager.ApplicationManager;
using AgentManager = torrelio.MicroFlow.Agent.Core.Manager.ApplicationManager;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torrelio.MicroFlow.Tests
{
    /// <summary>
    /// Inicia, uma vez por execução, a Engine, o stand-in do Web Service e o Agent, como nos
    /// programas de início, com a Config escrita aqui e as pastas em uma pasta temporária.
    /// </summary>
    public class MicroFlowSystem
    {
        /// <summary>
        /// The Root name is unique for each run, using a Guid in "N" format.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "microflow-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Two directory levels above the Engine assembly: for Home/bin/x.dll, Home is Home.
        /// </summary>
        public static readonly string Home = Path.GetDirectoryName(Path.GetDirectoryName(typeof(EngineManager).Assembly.Location));
        /// <summary>
        /// Stays null until Start has run.
        /// </summary>
        public static Service StandIn;

        /// <summary>
        /// Lazy runs Start at most once, even when several threads ask at once. If Start throws,
        /// the same exception is raised again on every later access.
        /// </summary>
        private static readonly Lazy<bool> Started = new Lazy<bool>(Start);

        public static void EnsureStarted() => _ = Started.Value;

        /// <summary>
        /// At("ws", "1", "10") gives Root/ws/1/10.
        /// </summary>
        public static string At(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());

        /// <summary>
        /// With no parts, Log() gives Home/Log itself.
        /// </summary>
        public static string Log(params string[] parts) => Path.Combine(new[] { Home, "Log" }.Concat(parts).ToArray());

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            // Checks every 100 ms, ten times per second. The default of 30 seconds gives 300 tries
            // before returning false.
            for (var i = 0; i < seconds * 10; i++)
            {
                // An IOException, such as a file still locked, counts as not ready yet rather than
                // as a failure.
                try { if (condition()) return true; } catch (IOException) { }
                Thread.Sleep(100);
            }
            return false;
        }

        public static string ReadShared(string path)
        {
            // A missing file reads as empty, so WaitFor conditions built on Contains just return
            // false.
            if (!File.Exists(path)) return string.Empty;
            // FileShare.ReadWrite lets the file be opened while the program still holds it open
            // for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        private static bool Start()
        {
            // Set before any component starts, so queue files go under Root.
            Environment.SetEnvironmentVariable("MICROFLOW_QUEUES", At("queues"));
            // Clearing the old logs means the log assertions only see entries from this run.
            if (Directory.Exists(Log())) Directory.Delete(Log(), true);
            var config = Path.Combine(Home, "Config");
            Directory.CreateDirectory(config);

            // Port 0 makes the system pick a free loopback port. The listener is stopped at once
            // so the Service can bind that port, which both URLs below use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // In the XML, the &amp; in the PastaArquivo value becomes a plain &, so the folder is
            // Root/arquivo&1. Owner 2 gets its own endpoint and return folder.
            File.WriteAllText(Path.Combine(config, "MicroFlowConfig.xml"), $@"<MicroFlowConfig>
  <CustomerName>Testes</CustomerName><Version>1.0</Version><LogLevel>DEBUG</LogLevel>
  <Owner Id=""1"" Name=""Matriz""><MaxNumerOfLogFiles>5</MaxNumerOfLogFiles>
    <ConfigParameters>
      <ConfigParameter><Name>PastaRetorno</Name><Value>{At("ws", "1", "10")}</Value></ConfigParameter>
      <ConfigParameter><Name>SQLSERVERCONNECTIONSTRING</Name><Value>Server=localhost,1;Database=MicroFlow;User Id=microflow;Password=segredo;Connect Timeout=2</Value></ConfigParameter>
    </ConfigParameters>
    <WorkFlows>
      <WorkFlow Name=""Documentos"" WorkFlowKind=""10"" StartComponentKind=""1"">
        <ConfigParameters><ConfigParameter><Name>PastaArquivo</Name><Value>{At("arquivo&amp;1")}</Value></ConfigParameter></ConfigParameters>
        <ComponentsFileName>Documentos.Components.xml</ComponentsFileName>
      </WorkFlow>
      <WorkFlow Name=""Agendado"" WorkFlowKind=""20"" StartComponentKind=""1"" ScheduleTimer=""300"">
        <ConfigParameters><ConfigParameter><Name>PastaAgendado</Name><Value>{At("agendado")}</Value></ConfigParameter></ConfigParameters>
        <ComponentsFileName>Agendado.Components.xml</ComponentsFileName>
      </WorkFlow>
      <WorkFlow Name=""Teste"" WorkFlowKind=""30"" StartComponentKind=""1"">
        <ComponentsFileName>Teste.Components.xml</ComponentsFileName>
      </WorkFlow>
    </WorkFlows>
  </Owner>
  <Owner Id=""2"" Name=""Filial""><CustomEndpoint>filial</CustomEndpoint><MaxNumerOfLogFiles>5</MaxNumerOfLogFiles>
    <ConfigParameters><ConfigParameter><Name>PastaRetorno</Name><Value>{At("ws", "2", "10")}</Value></ConfigParameter></ConfigParameters>
    <WorkFlows>
      <WorkFlow Name=""Documentos"" WorkFlowKind=""10"" StartComponentKind=""1"">
        <ConfigParameters><ConfigParameter><Name>PastaArquivo</Name><Value>{At("arquivo2")}</Value></ConfigParameter></ConfigParameters>
        <ComponentsFileName>Documentos.Components.xml</ComponentsFileName>
      </WorkFlow>
    </WorkFlows>
  </Owner>
</MicroFlowConfig>");
            // These component files are copied from the Engine project's Config folder, found
            // relative to Home, and an existing copy is overwritten.
            foreach (var name in new[] { "Documentos.Components.xml", "Agendado.Components.xml" })
                File.Copy(Path.Combine(Home, "..", "..", "torrelioMicroFlowEngine", "Config", name), Path.Combine(config, name), true);
            // Component 1 has error flow kind 3, and component 4 flows to both 2 and 3.
            File.WriteAllText(Path.Combine(config, "Teste.Components.xml"), @"<WorkFlowComponents>
  <Component Kind=""1""><ComponentName>Teste</ComponentName><FlowKinds><Kind>2</Kind></FlowKinds><ErrorFlowKinds><Kind>3</Kind></ErrorFlowKinds><ComponentData>erro</ComponentData></Component>
  <Component Kind=""4""><ComponentName>Teste</ComponentName><FlowKinds><Kind>2</Kind><Kind>3</Kind></FlowKinds><ComponentData>documentos</ComponentData></Component>
</WorkFlowComponents>");
            // The Agent is pointed at owners 1, 2 and 3, and at the chosen port.
            File.WriteAllText(Path.Combine(config, "MicroFlowAgentConfig.xml"),
                $"<MicroFlowAgent><OwnerId>1,2,3</OwnerId><WSUrl>http://127.0.0.1:{port}/Service.asmx</WSUrl><LogLevel>DEBUG</LogLevel></MicroFlowAgent>");

            // Um documento em latin-1 para o envio e um documento esperando no retorno de cada owner.
            Directory.CreateDirectory(At("envio"));
            File.WriteAllBytes(At("envio", "pedido.xml"), System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(
                "<Documento><Numero>77</Numero><Texto>Descrição da operação de exportação: ação, emissão e situação não são válidas para a região.</Texto></Documento>"));
            // Um documento que não cabe numa mensagem XML e um que não pode ser lido ficam na pasta.
            File.WriteAllText(At("envio", "controle.xml"), "<Documento>\u0001</Documento>");
            // The link points to sumido.xml, which is never created, so the file cannot be read.
            // The call waits for ln to exit so the link exists before anything starts.
            System.Diagnostics.Process.Start("ln", $"-s {At("sumido.xml")} {At("envio", "quebrado.xml")}").WaitForExit();
            // These return folders match the PastaRetorno values of owners 1 and 2.
            Directory.CreateDirectory(At("ws", "1", "10"));
            File.WriteAllText(At("ws", "1", "10", "retorno.xml"), "<Documento><Numero>123</Numero></Documento>");
            Directory.CreateDirectory(At("ws", "2", "10"));
            File.WriteAllText(At("ws", "2", "10", "filial.xml"), "<Documento><Numero>456</Numero></Documento>");

            // The Engine starts only after every configuration file and sample folder is in place.
            EngineManager.Start();

            // Owner 1 sends and returns through directories, owner 2 through SQL Server and
            // Oracle, and owner 3 only returns. In the interpolated string, {{ and }} become
            // literal braces, so the save pattern is {xpath|/Documento/Numero|}_{Guid}.xml.
            var webServiceConfig = XmlHelper.XmlDeserialize<MicroFlowAgent>($@"<MicroFlowAgent><WSUrl>http://127.0.0.1:{port}/Service.asmx</WSUrl><LogLevel>DEBUG</LogLevel>
<AgentOwnerConfigurations>
  <AgentOwnerConfiguration OwnerId=""1""><SendProcesses><Process><OwnerId>1</OwnerId><OwnerName>Matriz</OwnerName><Kind>10</Kind>
      <DirectoryConfig><Path>{At("envio")}</Path><SearchNamePattern>*.xml</SearchNamePattern><QuantityFilesToSend>5</QuantityFilesToSend></DirectoryConfig></Process></SendProcesses>
    <ReturnProcesses><Process><OwnerId>1</OwnerId><OwnerName>Matriz</OwnerName><Kind>10</Kind><QuantityDocumentsToReturn>5</QuantityDocumentsToReturn>
      <DirectoryConfig><Path>{At("retorno")}</Path><SaveNamePattern>{{xpath|/Documento/Numero|}}_{{Guid}}.xml</SaveNamePattern></DirectoryConfig></Process></ReturnProcesses>
  </AgentOwnerConfiguration>
  <AgentOwnerConfiguration OwnerId=""2""><SendProcesses>
      <Process><OwnerId>2</OwnerId><OwnerName>Filial</OwnerName><Kind>10</Kind><DatabaseConfig><Provider>SQLSERVER</Provider>
        <ConnectionString>Server=localhost,1;Database=MicroFlow;User Id=microflow;Password=segredo;Connect Timeout=2</ConnectionString><InputTableName>dbo.tbEntrada</InputTableName><QuantityDocumentsToExtract>5</QuantityDocumentsToExtract></DatabaseConfig></Process>
      <Process><OwnerId>2</OwnerId><OwnerName>Filial</OwnerName><Kind>10</Kind><DatabaseConfig><Provider>ORACLE</Provider><InputTableName>tb;DROP</InputTableName></DatabaseConfig></Process></SendProcesses>
    <ReturnProcesses>
      <Process><OwnerId>2</OwnerId><OwnerName>Filial</OwnerName><Kind>10</Kind><QuantityDocumentsToReturn>5</QuantityDocumentsToReturn><DatabaseConfig><Provider>ORACLE</Provider>
        <ConnectionString>Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=localhost)(PORT=1)));User Id=microflow;Password=segredo</ConnectionString><IntegrationTableName>TBRETORNO</IntegrationTableName></DatabaseConfig></Process>
      <Process><OwnerId>2</OwnerId><OwnerName>Filial</OwnerName><Kind>11</Kind><QuantityDocumentsToReturn>5</QuantityDocumentsToReturn><DatabaseConfig><Provider>SQLSERVER</Provider><IntegrationTableName>tb retorno</IntegrationTableName></DatabaseConfig></Process></ReturnProcesses>
  </AgentOwnerConfiguration>
  <AgentOwnerConfiguration OwnerId=""3""><ReturnProcesses><Process><OwnerId>3</OwnerId><OwnerName>Loja</OwnerName><Kind>10</Kind><QuantityDocumentsToReturn>5</QuantityDocumentsToReturn>
      <DirectoryConfig><Path>{At("retorno3")}</Path><SaveNamePattern>{{Guid}}.xml</SaveNamePattern></DirectoryConfig></Process></ReturnProcesses>
  </AgentOwnerConfiguration>
</AgentOwnerConfigurations></MicroFlowAgent>");
            // The Service is given Root/ws as its base folder, which holds the ws/<owner>/10
            // return folders.
            StandIn = new Service(webServiceConfig, At("ws"));
            StandIn.Start();

            // The Agent starts last, after the Service on the chosen port has started.
            AgentManager.Instance.Start();
            return true;
        }
    }
}
