/*
 * XML message naming an owner Id, a kind and a quantity, with the raw data carried as text.
 */
using System.Xml.Serialization;
using torrelio.MicroFlow.Model.Config;

namespace torrelio.MicroFlow.Model.Process
{
    [XmlRoot]
    public class MicroFlowMessage
    {
        [XmlElement]
        public int OwnerId;

        [XmlElement]
        public int Kind;

        [XmlElement]
        public int Quantity;

        [XmlElement]
        public string RawData;
    }
}
