/*
 * Describes a list of named, typed action parameters as XML. Each entry is a repeated Param
 * element directly under the root, with no wrapper element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Components
{
    [XmlRoot]
    public class ActionParams
    {
        [XmlElement("Param")]
        public List<ActionParam> Params = new List<ActionParam>();
    }

    public class ActionParam
    {
        [XmlElement]
        public string Name;

        [XmlElement]
        public string Value;

        [XmlElement]
        public ActionParamTypeEnum Type;
    }
}
