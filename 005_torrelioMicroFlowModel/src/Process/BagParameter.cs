/*
 * A named string value, serialized as Name and Value elements.
 */
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Process
{
    [XmlRoot]
    public class BagParameter
    {
        [XmlElement("Name")]
        public string Name;

        [XmlElement("Value")]
        public string Value;
    }
}
