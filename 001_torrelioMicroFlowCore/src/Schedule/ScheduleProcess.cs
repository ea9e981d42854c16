/*
 * Runs a named worker thread that walks every owner's workflows each half second. For each
 * workflow with a positive ScheduleTimer whose NextExecution has passed, it sends a new
 * MicroFlowProcess start message through the owner's endpoint and pushes NextExecution forward.
 * Start takes the configuration from ApplicationManager and launches the thread. Stop only clears
 * the flag, so the loop ends after its current pass and sleep.
 */
using System;
using System.Threading;
using torrelio.MicroFlow.Core.Manager;
using torrelio.MicroFlow.Model.Config;
using torrelio.MicroFlow.Model.Database;
using torrelio.MicroFlow.Model.Interface;
using NServiceBus;

namespace torrelio.MicroFlow.Core.Schedule
{
    public class ScheduleProcess : IThreadProcess
    {
        private readonly Thread _processThread;
        private MicroFlowConfig _config;
        /// <summary>
        /// Volatile so the worker thread sees a Stop made on another thread at its next loop check.
        /// </summary>
        public volatile bool Executing = true;

        public ScheduleProcess(string name)
        {
            _processThread = new Thread(Execute) { Name = name };
        }

        public string GetName()
        {
            return _processThread.Name;
        }

        public void Start()
        {
            _config = ApplicationManager.Config;
            _processThread.Start();
        }

        public void Stop()
        {
            Executing = false;
        }

        public ThreadState CheckState()
        {
            return _processThread.ThreadState;
        }
        public void Execute()
        {
            bool haveProcess = false;
            while (Executing)
            {
                foreach (var owner in _config.Owners)
                {
                    foreach (var workFlow in owner.WorkFlows)
                    {
                        // ScheduleTimer is in milliseconds; a value of 0 or less means the
                        // workflow is not scheduled.
                        if (workFlow.ScheduleTimer > 0 && DateTime.Now > workFlow.NextExecution)
                        {
                            haveProcess = true;
                            var process = new MicroFlowProcess();

                            process.Kind = workFlow.StartComponentKind;
                            process.WorkFlowKind = workFlow.WorkFlowKind;
                            process.Owner = owner.Id;
                            process.Document = string.Empty;
                            process.InsertDate = DateTime.Now;
                            // The new Guid also becomes the NServiceBus message id below, so the
                            // message and the process share one identifier.
                            process.Protocol = Guid.NewGuid();
                            process.Status = Model.SupportClasses.Enum.ProcessStatus.Start;

                            var endpoint = ApplicationManager.GetOwnerEndpoint(owner);
                            var sendOptions = new SendOptions();
                            sendOptions.SetMessageId(process.Protocol.ToString());
                            endpoint.Send(process, sendOptions);

                            // The next run counts from now, not from the previous due time: a
                            // 60000 ms timer fired at 10:00:00.3 next fires after 10:01:00.3. This
                            // changes the workflow object held in the shared configuration.
                            workFlow.NextExecution = DateTime.Now.AddMilliseconds(workFlow.ScheduleTimer);
                        }
                    }
                }

                // haveProcess is set when any workflow fires and is never cleared. The stop
                // request to ThreadManager is therefore made only while no workflow has fired
                // since the thread began.
                if (!haveProcess)
                {
                    ThreadManager.Instance.StopThread(_processThread.Name);
                }

                Thread.Sleep(500);
            }
        }
    }
}
