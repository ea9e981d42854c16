/*
 * Describes one workflow of an owner. Its name, kind, start component kind, schedule timer and
 * parameters go into the owner's XML as attributes and arrays. Its components, their file path and
 * the next run time are kept in memory only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using torrelio.MicroFlow.Model.Util;
using torrelio.MicroFlow.Extensions;

namespace torrelio.MicroFlow.Model.Config
{
    public class WorkFlow : ICloneable
    {
        [XmlAttribute]
        public string Name { get; set; }
        
        [XmlAttribute]
        public int WorkFlowKind;

        [XmlAttribute]
        public string Description;

        [XmlAttribute]
        public int StartComponentKind;

        [XmlAttribute]
        public int ScheduleTimer;

        [XmlArray]
        public List<ConfigParameter> ConfigParameters = new List<ConfigParameter>();

        [XmlElement]
        public string ComponentsFileName;

        [XmlIgnore]
        public string ComponentsFilePath;

        [XmlIgnore]
        public DateTime NextExecution;

        /// <summary>
        /// Not serialized. Owner.GetComponentByKind searches this list, so it must be filled before
        /// such lookups.
        /// </summary>
        [XmlIgnore]
        public List<MicroFlowComponent> Component = new List<MicroFlowComponent>();

        /// <summary>
        /// NextExecution is not copied, so the copy holds the default DateTime value;
        /// ComponentsFilePath is carried over even though it is not serialized.
        /// </summary>
        public object Clone()
        {
            return new WorkFlow
            {
                WorkFlowKind = this.WorkFlowKind,
                Name = this.Name,
                Description = this.Description,
                StartComponentKind = this.StartComponentKind,
                ScheduleTimer = this.ScheduleTimer,
                ConfigParameters = this.ConfigParameters.Clone().ToList(),
                ComponentsFileName = this.ComponentsFileName,
                ComponentsFilePath = this.ComponentsFilePath,
                Component = this.Component.Clone().ToList()
            };
        }
    }
}
