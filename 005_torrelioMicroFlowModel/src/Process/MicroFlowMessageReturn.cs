/*
 * XML reply stating success, a message code and the protocol, with optional extra data written as
 * a CDATA section.
 */
using System.Xml.Serialization;
using torrelio.MicroFlow.Model.Config;

namespace torrelio.MicroFlow.Model.Process
{
    [XmlRoot]
    public class MicroFlowMessageReturn
    {
        [XmlElement]
        public bool Success;

        [XmlElement]
        public MessageEnum MessageCode;

        [XmlElement]
        public string Protocol;

        [XmlElement]
        public CData AdditionalData;
    }
}
