/*
 * Root XML document holding a workflow's components as repeated Component elements. Unlike the
 * other lists here, Components has no initializer and starts null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using torrelio.MicroFlow.Extensions;

namespace torrelio.MicroFlow.Model.Config
{
    [XmlRoot]
    public class WorkFlowComponents
    {
        [XmlElement("Component")]
        public List<MicroFlowComponent> Components;

        public WorkFlowComponents Clone()
        {
            return new WorkFlowComponents
                {                
                    Components = Components.Clone().ToList(),
                };
        }
    }
}
