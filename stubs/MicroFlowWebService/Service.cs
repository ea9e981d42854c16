// Stand-in for the MicroFlow web service, Service.asmx, which is not in this code: a SOAP 1.1
// server on HttpListener that answers the three operations that the agent's client calls
// (WSMicroFlow/Reference.cs), each a string in and a string out, in the namespace
// http://tempuri.org/.
//   GetConfig: the AgentOwnerConfigurations of the requested owner ids, from Config/WebServiceConfig.xml.
//   Send:      hands the document to the engine as a MicroFlowInputProcess, over NServiceBus.
//   Return:    hands back the documents waiting in <returnFolder>/<OwnerId>/<Kind>, then removes them.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using NServiceBus;
using torrelio.MicroFlow.Agent.Core.Config;
using torrelio.MicroFlow.Core;
using torrelio.MicroFlow.Model.Config;
using torrelio.MicroFlow.Model.Database;
using torrelio.MicroFlow.Model.Process;
using torrelio.MicroFlow.Util;
using LogManager = torrelio.MicroFlow.Core.Manager.LogManager;

namespace torrelio.MicroFlow.WebService
{
    public class Service
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tempuri = "http://tempuri.org/";

        private readonly MicroFlowAgent _config;
        private readonly string _returnFolder;
        private readonly HttpListener _listener = new HttpListener();
        private IEndpointInstance _endpoint;
        private Logging.LogHelper _log;

        public Service(MicroFlowAgent config, string returnFolder)
        {
            _config = config;
            _returnFolder = returnFolder;
        }

        public void Start()
        {
            LogManager.RegisterLogWebService(_config.LogLevel);
            _log = LogManager.GetLog("webservice");

            var endpointConfiguration = new EndpointConfiguration("torrelio.microflow.webservice");
            new EndpointConfig().Customize(endpointConfiguration, "torrelio.microflow", false);
            endpointConfiguration.SendOnly();
            _endpoint = Endpoint.Start(endpointConfiguration).GetAwaiter().GetResult();

            _listener.Prefixes.Add(new Uri(_config.WSUrl).GetLeftPart(UriPartial.Authority) + "/");
            _listener.Start();
            _log.Info("Web Service escutando em {0}", _config.WSUrl);
            Task.Run(Listen);
        }

        public void Stop()
        {
            _listener.Stop();
            _endpoint.Stop().GetAwaiter().GetResult();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                var operation = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                var parameter = operation.Elements().First().Value;
                _log.Info("Operação {0} recebida.", operation.Name.LocalName);

                string result;
                switch (operation.Name.LocalName)
                {
                    case "GetConfig": result = GetConfig(parameter); break;
                    case "Send": result = Send(parameter); break;
                    // Every operation other than GetConfig and Send is answered here as Return,
                    // whatever its name. An ASP.NET .asmx service instead answers an operation it
                    // does not recognize with a SOAP fault.
                    default: result = Return(parameter); break;
                }

                var response = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                    new XElement(Soap + "Body",
                        new XElement(Tempuri + operation.Name.LocalName + "Response",
                            new XElement(Tempuri + operation.Name.LocalName + "Result", result)))));
                var bytes = Encoding.UTF8.GetBytes(response.ToString(SaveOptions.DisableFormatting));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public string GetConfig(string ownerIdsParam)
        {
            var ownerIds = ownerIdsParam.Split(',').Select(id => id.Trim()).ToList();
            var agent = new MicroFlowAgent
            {
                CustomerName = _config.CustomerName,
                LogLevel = _config.LogLevel,
                AgentOwnerConfigurations = _config.AgentOwnerConfigurations.Where(o => ownerIds.Contains(o.OwnerId)).ToList()
            };
            return Answer(true, MessageEnum.WS_AcceptedMessage, null, XmlHelper.XmlSerialize<MicroFlowAgent>(agent, true));
        }

        public string Send(string message)
        {
            MicroFlowMessage microFlowMessage;
            try
            {
                microFlowMessage = XmlHelper.XmlDeserialize<MicroFlowMessage>(message);
            }
            catch (Exception exception)
            {
                _log.Error("Mensagem rejeitada: {0}", exception.Message);
                return Answer(false, MessageEnum.WS_RejectedMessage, null, null);
            }

            var process = new MicroFlowInputProcess
            {
                Owner = microFlowMessage.OwnerId,
                WorkFlowKind = microFlowMessage.Kind,
                Document = microFlowMessage.RawData,
                Protocol = Guid.NewGuid(),
                InsertDate = DateTime.Now
            };
            _endpoint.Send(process).GetAwaiter().GetResult();
            _log.Info("Documento enviado para a Engine. Protocolo: {0}", process.Protocol);

            return Answer(true, MessageEnum.WS_AcceptedMessage, process.Protocol.ToString(), null);
        }

        public string Return(string message)
        {
            var microFlowMessage = XmlHelper.XmlDeserialize<MicroFlowMessage>(message);
            var folder = Path.Combine(_returnFolder, microFlowMessage.OwnerId.ToString(), microFlowMessage.Kind.ToString());
            var dataList = new DataList();

            if (Directory.Exists(folder))
            {
                foreach (var file in new DirectoryInfo(folder).GetFiles().OrderBy(f => f.LastWriteTime).Take(microFlowMessage.Quantity))
                {
                    dataList.DataInfo.Add(new DataInfo
                    {
                        Protocol = Path.GetFileNameWithoutExtension(file.Name),
                        Content = Convert.ToBase64String(Encoding.UTF8.GetBytes(File.ReadAllText(file.FullName)))
                    });
                    file.Delete();
                }
            }

            return Answer(true, MessageEnum.WS_AcceptedMessage, null, XmlHelper.XmlSerialize<DataList>(dataList, true));
        }

        private static string Answer(bool success, MessageEnum code, string protocol, string additionalData)
        {
            return XmlHelper.XmlSerialize<MicroFlowMessageReturn>(new MicroFlowMessageReturn
            {
                Success = success,
                MessageCode = code,
                Protocol = protocol,
                AdditionalData = additionalData == null ? null : new CData(additionalData)
            }, true);
        }
    }
}
