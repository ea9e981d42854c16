// Stand-in for NServiceBus's MSMQ transport: MSMQ is a Windows service that these machines lack,
// and its transport isn't served. It hands on to the LearningTransport, whose queues are folders
// under the path in the MICROFLOW_QUEUES environment variable (by default torrelio.microflow in
// the temporary folder), so that separate processes on this machine share them.
using System;
using System.IO;
using NServiceBus.Settings;
using NServiceBus.Transport;

namespace NServiceBus
{
    public class MsmqTransport : LearningTransport
    {
        public override TransportInfrastructure Initialize(SettingsHolder settings, string connectionString)
        {
            var path = Environment.GetEnvironmentVariable("MICROFLOW_QUEUES");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetTempPath(), "torrelio.microflow");

            new TransportExtensions<LearningTransport>(settings).StorageDirectory(path);
            return base.Initialize(settings, connectionString);
        }
    }
}
