/*
 * Describes database parameters as repeated DBParam elements, each with a name, a value, a
 * database type string and a size, and formats them for display.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Database
{
    [XmlRoot]
    public class DbParams
    {
        [XmlElement("DBParam")]
        public List<DbParam> DBParams = new List<DbParam>();

        public override string ToString()
        {
            // Joins the entries with commas, for example "Name: id - Value: 5, Name: code - Value:
            // A". An empty list gives an empty string.
            return string.Join(", ", DBParams.Select(x => x.ToString()));
        }
    }

    public class DbParam
    {
        [XmlElement]
        public string Name;

        [XmlElement] 
        public string Value;

        [XmlElement]
        public string DbType;

        [XmlElement("Size")]
        public int Size { get; set; }

        public override string ToString()
        {
            return string.Format( "Name: {0} - Value: {1}", Name, Value );
        }
    }
}
