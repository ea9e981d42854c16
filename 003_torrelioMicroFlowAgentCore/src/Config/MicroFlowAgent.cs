/*
 * Defines the XML shape of the agent configuration, read both from the local configuration file
 * and from the document the web service returns. The root holds service, proxy and log settings
 * plus one entry per owner, and each owner lists its send and return processes, each with a
 * directory or database source.
 */
using torrelio.MicroFlow.Model.Agent;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Agent.Core.Config
{
    [XmlRoot]
    public class MicroFlowAgent
    {
        [XmlElement]
        public string OwnerId;

        [XmlElement]
        public string CustomerName;

        [XmlElement]
        public string WSUrl;

        [XmlElement]
        public ProxyConfiguration ProxyConfiguration;

        [XmlElement]
        public string LogLevel;

        [XmlElement]
        public string Version;

        [XmlElement]
        public string Description;

        [XmlArray("AgentOwnerConfigurations")]
        [XmlArrayItem("AgentOwnerConfiguration")]
        public List<AgentOwnerConfiguration> AgentOwnerConfigurations = new List<AgentOwnerConfiguration>();
    }

    public class ProxyConfiguration
    {
        [XmlElement]
        public string URL;

        [XmlElement]
        public string User;

        [XmlElement]
        public string Password;
    }

    public class AgentOwnerConfiguration
    {
        [XmlAttribute]
        public string OwnerId;

        /// <summary>
        /// Milliseconds between worker passes, raised to at least 30000 for sending and 60000 for
        /// returning, so 10000 yields 30000 and 60000 while 45000 yields 45000 and 60000.
        /// </summary>
        [XmlAttribute]
        public int Timer;

        /// <summary>
        /// Both lists use the item name Process; the first entry across SendProcesses then
        /// ReturnProcesses supplies the OwnerName in the owner's log name.
        /// </summary>
        [XmlArray("SendProcesses")]
        [XmlArrayItem("Process")]
        public List<Process> SendProcesses = new List<Process>();

        [XmlArray("ReturnProcesses")]
        [XmlArrayItem("Process")]
        public List<Process> ReturnProcesses = new List<Process>();
    }

    public class Process
    {
        [XmlElement]
        public string Name;

        [XmlElement]
        public string Description;

        [XmlElement]
        public int OwnerId;

        [XmlElement]
        public string OwnerName;

        [XmlElement]
        public int Kind;

        [XmlElement]
        public DirectoryConfig DirectoryConfig;

        [XmlElement]
        public DatabaseConfig DatabaseConfig;

        [XmlElement]
        public string QuantityDocumentsToReturn;
    }
}
