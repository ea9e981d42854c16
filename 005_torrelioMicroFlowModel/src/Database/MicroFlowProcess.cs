/*
 * NServiceBus message for a document moving through a workflow: owner and workflow identity, one
 * or more documents, status, protocol, retry attempts and a list of named parameters.
 */
using System;
using torrelio.MicroFlow.Model.Config;
using System.Collections.Generic;
using NServiceBus;
using torrelio.MicroFlow.Model.Process;

namespace torrelio.MicroFlow.Model.Database
{
    public class MicroFlowProcess : IMessage
    {        
        public int Id;

        public DateTime InsertDate;

        public int Kind;

        public string OwnerName { get; set; }

        public string OwnerDescription { get; set; }

        public int WorkFlowKind { get; set; }

        public string WorkFlowName { get; set; }

        public string Document;

        public List<string> Documents;

        public int Status;       

        public Guid Protocol;

        public int Owner;

        /// <summary>
        /// Starts at DateTime.MinValue, the earliest date, until a next run is assigned.
        /// </summary>
        public DateTime NextExecutionDate = DateTime.MinValue;

        public Owner OwnerConfig;

        public int Attempts;

        public int TimeSpan;

        public List<BagParameter> Parameters;
    }
}
