/*
 * Describes one owner's settings: endpoint, certificate and logging options, send and return
 * configurations, parameters and workflows, all serialized to XML. The send and return description
 * properties turn whichever storage each configuration uses into display text through
 * SendReturnType and GetText. Clone copies an owner, optionally under a new Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using torrelio.MicroFlow.Model.Agent;
using System.ComponentModel;
using torrelio.MicroFlow.Model.Util;
using torrelio.MicroFlow.Model.Settings;
using torrelio.MicroFlow.Extensions;

namespace torrelio.MicroFlow.Model.Config
{ 
    public class Owner
    {
        [XmlAttribute]
        public int Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlElement]
        public string Description;

        [XmlElement]
        public string CustomEndpoint = "";

        [XmlElement]
        public string DirectoryCertificate;

        [XmlElement]
        public string PasswordCertificate;

        [XmlElement]
        public bool UseDirectory;

        [XmlElement]
        public string MaxNumerOfLogFiles { get; set; }

        [XmlElement]
        public string LogLevel { get; set; }

        [XmlElement]
        public SendConfig SendConfiguration;

        [XmlElement]
        public ReturnConfig ReturnConfiguration;

        [XmlArray]
        public List<ConfigParameter> ConfigParameters = new List<ConfigParameter>();

        [XmlArray]
        public List<WorkFlow> WorkFlows = new List<WorkFlow>();


        [XmlIgnore]
        public string SendConfigDescription
        {
            get
            {
                return GetSendType();
            }
        }

        [XmlIgnore]
        public string ReturnConfigDescription
        {
            get
            {
                return GetReturnType();
            }
        }

        /// <summary>
        /// Expects a workflow with the given kind to exist; within it, returns the first component
        /// with the kind, or null. Component is not serialized, so this finds components only after
        /// that list has been filled.
        /// </summary>
        public MicroFlowComponent GetComponentByKind(int workFlowKind, int kind)
        {
            return WorkFlows.FirstOrDefault(x => x.WorkFlowKind == workFlowKind).Component.
                FirstOrDefault(y => y.Kind == kind);
        }

        public override string ToString()
        {
            return $"{Id}-{Name}";
        }

        /// <summary>
        /// With keepId false, the copy gets Id 0. Only the members listed here are copied;
        /// CustomEndpoint and the certificate, directory and log settings take their defaults in
        /// the copy.
        /// </summary>
        public Owner Clone(bool keepId)
        {
            return new Owner
            {
                Id = keepId? this.Id: 0,
                Name = this.Name,
                Description= this.Description,
                SendConfiguration = this.SendConfiguration?.Clone(),
                ReturnConfiguration = this.ReturnConfiguration?.Clone(),
                ConfigParameters = this.ConfigParameters?.Clone().ToList(),
                WorkFlows = this.WorkFlows?.Clone().ToList()
            };
        }

        /// <summary>
        /// Returns the Description text, for example "SQL Server", or "-" when no send storage is
        /// configured.
        /// </summary>
        public string GetSendType()
        {
            return GetSendTypeEnum()?.GetText() ?? "-";
        }

        /// <summary>
        /// A directory setting wins over a database one. Otherwise the provider decides: exactly
        /// "SQLSERVER" gives SqlSever, and any other value, null included, gives Oracle. Returns
        /// null when neither setting is present.
        /// </summary>
        public SendReturnType? GetSendTypeEnum()
        {
            if (SendConfiguration == null || (SendConfiguration.DirectoryConfig == null && SendConfiguration.DatabaseConfig == null))
                return null;

            return SendConfiguration?.DirectoryConfig != null ? 
                SendReturnType.Directory :
                (SendConfiguration.DatabaseConfig.Provider == "SQLSERVER" ?
                    SendReturnType.SqlSever :
                    SendReturnType.Oracle);
        }

        public string GetReturnType()
        {
            return GetReturnTypeEnum()?.GetText() ?? "-";
        }

        /// <summary>
        /// Applies the same rules as GetSendTypeEnum to ReturnConfiguration.
        /// </summary>
        public SendReturnType? GetReturnTypeEnum()
        {
            if (ReturnConfiguration == null || (ReturnConfiguration?.DirectoryConfig == null && ReturnConfiguration?.DatabaseConfig == null))
                return null;

            return ReturnConfiguration?.DirectoryConfig != null
                ? SendReturnType.Directory
                : (ReturnConfiguration?.DatabaseConfig?.Provider == "SQLSERVER"
                    ? SendReturnType.SqlSever
                    : SendReturnType.Oracle);
        }
    }
}
