/*
 * NServiceBus message carrying an input document with its kind, status and protocol, plus the
 * owner both as an Id and as its full configuration.
 */
using torrelio.MicroFlow.Model.Config;
using NServiceBus;
using System;


namespace torrelio.MicroFlow.Model.Database
{
    public class MicroFlowInputProcess : IMessage
    {
        public int Id;

        public DateTime InsertDate;

        public int Kind;

        public string Document;

        public int Status;

        public Guid Protocol;

        public int Owner;

        public int WorkFlowKind;

        public Owner OwnerConfig;        
    }
}
