/*
 * An XML root document whose workflow kind is written as an attribute and whose two name patterns
 * are written as elements; it is cloned through ICloneable.
 */
using System;
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Agent
{
    [XmlRoot]
    public class MicroFlowConfiguration : ICloneable
    {
        [XmlAttribute]
        public int WorkFlowKind;
        [XmlElement]
        public string SearchNamePattern;
        [XmlElement]
        public string SaveNamePattern;

        /// <summary>
        /// Returns object, as ICloneable requires, so callers must cast the result back to
        /// MicroFlowConfiguration.
        /// </summary>
        public object Clone()
        {
            return new MicroFlowConfiguration
            {
                WorkFlowKind = WorkFlowKind,
                SearchNamePattern = SearchNamePattern,
                SaveNamePattern = SaveNamePattern
            };
        }
    }
}
