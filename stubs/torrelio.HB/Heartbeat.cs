// Stand-in for torrelio.HB, the heartbeat client of the monitoring service, which is not served:
// it writes each message, with its severity and the asset that sends it, to the console.
using System;

namespace torrelio.HB.Core.Model
{
    public enum MessageSeverity
    {
        INFO,
        WARNING
    }
}

namespace torrelio.HB
{
    public class Heartbeat
    {
        public static Heartbeat Instance { get; } = new Heartbeat();

        private string _asset = "";

        public void Initialize(string assetName, string assetType, string assetVersion, string assetDescription, string assetCustomer)
        {
            _asset = $"{assetName} {assetType} {assetVersion} ({assetCustomer})";
        }

        public void SendMessage(string message, Core.Model.MessageSeverity severity)
        {
            Console.WriteLine($"[HB] {severity}; {_asset}; {message}");
        }
    }
}
