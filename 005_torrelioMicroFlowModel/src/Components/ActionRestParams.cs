/*
 * XML shape of a REST action's data: an optional JSON body plus wrapped lists of headers and typed
 * parameters.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using RestSharp;

namespace torrelio.MicroFlow.Model.Components
{
    [XmlRoot]
    public class ActionRestParams
    {
        [XmlElement]
        public string JsonBody {get;set;}

        [XmlArray]
        public List<Header> Headers = new List<Header>();

        [XmlArray]
        public List<Parameter> Parameters = new List<Parameter>();
    }

    public class Header
    {
        [XmlElement]
        public string Name { get; set; }

        [XmlElement]
        public string Value { get; set; }
    }

    /// <summary>
    /// The Parameters list holds this local class, not RestSharp's Parameter, because names
    /// declared in the namespace win over imported ones.
    /// </summary>
    public class Parameter
    {
        [XmlElement]
        public string Name { get; set; }

        [XmlElement]
        public string Value { get; set; }

        [XmlElement]
        public ParameterType ParameterType { get; set; }
    }
}
