/*
 * Describes one named configuration value, with an optional display name, an editable flag and a
 * type string. Owner and WorkFlow keep lists of these and copy them through Clone.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Config
{
    [XmlRoot]
    public class ConfigParameter : ICloneable
    {
        [XmlElement]
        public string Name;

        [XmlIgnore]
        public string friendlyName;

        [XmlElement]
        public string FriendlyName
        {
            get
            {
                if (!string.IsNullOrEmpty(friendlyName))
                {
                    return friendlyName;
                }

                return Name;
            }
            set { friendlyName = value; }
        }

        [XmlElement]
        public string Value { get; set; }

        [XmlElement]
        public bool Editable;

        [XmlElement]
        public string Type;

        private TypeEnum _typeEnum;

        [XmlIgnore]
        [Browsable(false)]
        public TypeEnum TypeEnum
        {
            get { return GetTypeEnum(); }
            set { _typeEnum = value; }
        }

        /// <summary>
        /// Matches the Type string exactly and case-sensitively: "dboracle" and "dbsqlserver" get
        /// their own values, and anything else, null included, becomes String.
        /// </summary>
        private TypeEnum GetTypeEnum()
        {

            if ( Type == "dboracle" )
                return TypeEnum.DbOracle;

            if (Type == "dbsqlserver")
                return TypeEnum.DbSqlServer;

            return TypeEnum.String;
        }

        /// <summary>
        /// FriendlyName is read through the property, which falls back to Name. A copy made from a
        /// parameter with no display name therefore stores Name as an explicit one.
        /// </summary>
        public object Clone()
        {
            return new ConfigParameter
            {
                Name = this.Name,
                Value = this.Value,
                Editable = this.Editable,
                Type = this.Type,
                FriendlyName = this.FriendlyName
            };
        }
    }
}
