/*
 * Describes one step of a workflow: its numeric Kind, label, component name, description, two
 * lists of integer kinds and a CDATA payload, all serialized. The start flag and diagram position
 * are kept in memory only. The label methods format these values for lists and diagrams, and Clone
 * copies the component.
 */
using torrelio.MicroFlow.Model.Agent;
using torrelio.MicroFlow.Model.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace torrelio.MicroFlow.Model.Config
{ 

    public class MicroFlowComponent : ICloneable
    {
        [XmlAttribute]
        public int Kind;

        [XmlAttribute]
        public string Label;
                
        [XmlElement]
        public string ComponentName;

        [XmlElement]
        public string Description;

        [XmlArray]
        [XmlArrayItem("Kind")]
        public List<int> FlowKinds = new List<int>();

        [XmlArray]
        [XmlArrayItem("Kind")]
        public List<int> ErrorFlowKinds = new List<int>();

        [XmlElement]
        public CData ComponentData;

        [XmlIgnore]
        public bool StartComponent;

        [XmlIgnore]
        public float PosX, PosY;

        public override string ToString()
        {
            return $"'{Kind}' - {ComponentName}-{Label}";
        }

        public string GetKindLabel()
        {
            return $"'{Kind}'-{Label}";
        }

        public string GetDiagramLabel()
        {
            // Puts kind, name and label on three lines separated by CRLF. For example, Kind 3,
            // name Reader and label Input give '3', then 'Reader', then Input.
            return $"'{Kind}'\r\n'{ComponentName}'\r\n{Label}";
        }

        /// <summary>
        /// Reachable only through an ICloneable reference. ToList gives the copy its own kind
        /// lists, but ComponentData is the same CData object in both.
        /// </summary>
        object ICloneable.Clone()
        {
            return new MicroFlowComponent
            {
                Kind = this.Kind,
                Label = this.Label,
                ComponentName = this.ComponentName,
                Description = this.Description,
                FlowKinds = this.FlowKinds.ToList(),
                ErrorFlowKinds = this.ErrorFlowKinds.ToList(),
                ComponentData = this.ComponentData,
                StartComponent = this.StartComponent,
                PosX = this.PosX,
                PosY = this.PosY
            };
        }
    }
}
