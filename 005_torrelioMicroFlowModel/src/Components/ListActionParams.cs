/*
 * Groups several ActionParams sets, each written as a Params element that holds its own Param
 * entries.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using torrelio.MicroFlow.Model.Agent;

namespace torrelio.MicroFlow.Model.Components
{
    [XmlRoot]
    public class ListActionParams
    {
        [XmlElement("Params")]
        public List<ActionParams> ListParams = new List<ActionParams>();
    }
}
