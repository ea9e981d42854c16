/*
 * Holds the database settings that SendConfig and ReturnConfig carry, serialized as one XML
 * element per field. Owner reads Provider to tell SQL Server from Oracle.
 */
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Agent
{
    public class DatabaseConfig
    {
        [XmlElement]
        public string Provider;

        [XmlElement]
        public string ConnectionString;

        [XmlElement]
        public string InputTableName;

        [XmlElement]
        public string IntegrationTableName;

        [XmlElement]
        public int QuantityDocumentsToExtract;

        /// <summary>
        /// Copies all five fields. They are strings and an int, so changing the copy leaves the
        /// source untouched.
        /// </summary>
        public DatabaseConfig Clone()
        {
            return new DatabaseConfig
            {
                Provider = this.Provider,
                ConnectionString = this.ConnectionString,
                InputTableName = this.InputTableName,
                IntegrationTableName = this.IntegrationTableName,
                QuantityDocumentsToExtract = this.QuantityDocumentsToExtract
            };
        }
    }
}
