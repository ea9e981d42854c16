using Mono.Unix;
using Mono.Unix.Native;
using torrelio.MicroFlow.Agent.Core.Manager;

namespace torrelio.MicroFlow.Agent
{
    /// <summary>
    /// Inicia o Agent e o mantém até Ctrl+C ou SIGTERM.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            ApplicationManager.Instance.Start();

            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });

            ApplicationManager.Instance.Stop();
            System.Environment.Exit(0);
        }
    }
}
