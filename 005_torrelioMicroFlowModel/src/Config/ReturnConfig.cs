/*
 * Describes how results are returned: a timer, a document count, a directory or database target
 * and a list of MicroFlowConfiguration entries. Owner reads the targets to name the return type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using torrelio.MicroFlow.Model.Agent;
using torrelio.MicroFlow.Extensions;

namespace torrelio.MicroFlow.Model.Config
{
    public class ReturnConfig
    {
        [XmlElement]
        public string Timer;

        [XmlElement]
        public string QuantityDocumentsToReturn;

        [XmlElement]
        public DirectoryConfig DirectoryConfig;

        [XmlElement]
        public DatabaseConfig DatabaseConfig;

        [XmlArray]
        public List<MicroFlowConfiguration> MicroFlowConfigurations = new List<MicroFlowConfiguration>();

        /// <summary>
        /// Directory and database settings are cloned only when present, so a missing one stays
        /// null in the copy. The configuration list is copied through the Clone extension.
        /// </summary>
        public ReturnConfig Clone()
        {
            return new ReturnConfig
            {
                Timer = this.Timer,
                QuantityDocumentsToReturn = this.QuantityDocumentsToReturn,
                DirectoryConfig = this.DirectoryConfig?.Clone(),
                DatabaseConfig = this.DatabaseConfig?.Clone(),
                MicroFlowConfigurations = this.MicroFlowConfigurations.Clone().ToList()
            };
        }
    }



}
