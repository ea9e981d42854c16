/*
 * Describes how documents are sent in: a timer, a directory or database source and a list of
 * MicroFlowConfiguration entries. Owner reads the source to name the send type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using torrelio.MicroFlow.Model.Agent;
using torrelio.MicroFlow.Model.Util;
using torrelio.MicroFlow.Extensions;

namespace torrelio.MicroFlow.Model.Config
{
    public class SendConfig
    {
        [XmlElement]
        public string Timer;

        [XmlElement]
        public DirectoryConfig DirectoryConfig;

        [XmlElement]
        public DatabaseConfig DatabaseConfig;

        [XmlArray]
        public List<MicroFlowConfiguration> MicroFlowConfigurations = new List<MicroFlowConfiguration>();

        /// <summary>
        /// Copies the same members as ReturnConfig.Clone except the document count, which this
        /// class does not have.
        /// </summary>
        public SendConfig Clone()
        {
            return new SendConfig
            {
                Timer = this.Timer,                
                DirectoryConfig = this.DirectoryConfig?.Clone(),
                DatabaseConfig = this.DatabaseConfig?.Clone(),
                MicroFlowConfigurations = this.MicroFlowConfigurations.Clone().ToList()
            };
        }
    }
}
