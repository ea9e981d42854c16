/*
 * XML list of repeated Data entries, each pairing a protocol string with its content.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Process
{
    public class DataList
    {
        [XmlElement("Data")]
        public List<DataInfo> DataInfo = new List<DataInfo>();
    }

    public class DataInfo
    {
        [XmlElement("Protocol")]
        public string  Protocol;

        [XmlElement("Content")]
        public string Content;
    }
}
