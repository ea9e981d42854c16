using Mono.Unix;
using Mono.Unix.Native;
using torrelio.MicroFlow.Agent.Core.Config;
using torrelio.MicroFlow.Util;

namespace torrelio.MicroFlow.WebService
{
    /// <summary>
    /// Inicia o stand-in do Web Service: Program &lt;pasta de retorno&gt;; escuta no WSUrl de
    /// Config/WebServiceConfig.xml até Ctrl+C ou SIGTERM.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var config = XmlHelper.XmlDeserialize<MicroFlowAgent>(FileHelper.LoadConfiguration("WebServiceConfig.xml"));
            var service = new Service(config, args[0]);
            service.Start();

            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });

            service.Stop();
            System.Environment.Exit(0);
        }
    }
}
