using Mono.Unix;
using Mono.Unix.Native;
using torrelio.MicroFlow.Core.Manager;

namespace torrelio.MicroFlow.Engine
{
    /// <summary>
    /// Inicia a Engine e a mantém até Ctrl+C ou SIGTERM.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            ApplicationManager.Start();

            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });

            ApplicationManager.Stop();
            System.Environment.Exit(0);
        }
    }
}
