/*
 * Root of the XML configuration: customer details plus a list of Owner entries, written as
 * repeated Owner elements, with lookups by owner Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Config
{
    [XmlRoot]
    public class MicroFlowConfig
    {
        [XmlElement]
        public string CustomerName;

        [XmlElement]
        public string Description;

        [XmlElement]
        public string Version;

        [XmlElement]
        public string LogLevel;

        [XmlElement("Owner")]
        public List<Owner> Owners = new List<Owner>();

        public Owner GetOwnerById(int id)
        {
            // Returns the first owner with the given Id, or null when none matches. With duplicate
            // Ids, the earliest in the list wins.
            return Owners.Exists( o => o.Id == id ) ? Owners.First( x => x.Id == id ) : null;
        }

        public List<int> GetOwnerIds()
        {
            return Owners.Select( o => o.Id ).ToList();
        }
    }
}
