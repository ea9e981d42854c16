/*
 * Carries a component's state while it runs: its configuration, input and output process messages,
 * error flag and exception, logging helper, default message, attempts and parameters.
 */
using System;
using System.Collections.Generic;
using torrelio.MicroFlow.Logging;
using torrelio.MicroFlow.Model.Config;
using torrelio.MicroFlow.Model.Database;

namespace torrelio.MicroFlow.Model.Process
{
    public class ComponentBag
    {
        public MicroFlowComponent ComponentConfig;

        public MicroFlowProcess InputProcess;

        public MicroFlowProcess OutputProcess;

        public bool HasErrors;

        public Exception Exception;

        public LogHelper LogHelper;

        public string DefaultLogMessage;

        public int Attempts;

        public List<BagParameter> Parameters;
    }
}
