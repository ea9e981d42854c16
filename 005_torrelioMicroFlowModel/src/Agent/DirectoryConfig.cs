/*
 * Holds one directory's settings as public fields that XmlSerializer writes as child elements, and
 * can produce an independent copy of itself.
 */
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Agent
{
    public class DirectoryConfig
    {
        [XmlElement]
        public string Path;
        [XmlElement]
        public string SearchNamePattern;
        [XmlElement]
        public string SaveNamePattern;
        [XmlElement]
        public int QuantityFilesToSend;

        /// <summary>
        /// Copies all four fields into a new instance; strings are immutable, so later edits to the
        /// copy never change this one.
        /// </summary>
        public DirectoryConfig Clone()
        {
            return new DirectoryConfig
            {
                Path = Path,
                SearchNamePattern = SearchNamePattern,
                SaveNamePattern = SaveNamePattern,
                QuantityFilesToSend = QuantityFilesToSend
            };
        }
    }
}
