/*
 * Action parameter value types, written to XML as the uppercase tokens given by XmlEnum.
 */
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Components
{
    public enum ActionParamTypeEnum
    {
        /// <summary>
        /// None has the value 0, so an unset field reads as None.
        /// </summary>
        [XmlEnum("NONE")]
        None,
        [XmlEnum("XML")]
        Xml,
        [XmlEnum("STRING")]
        String,
        [XmlEnum("BYTE")]
        Byte,
        [XmlEnum("INT")]
        Int,
        [XmlEnum("LONG")]
        Long
    }
}
