/*
 * Runs one workflow step per MicroFlowProcess message and then queues the steps that follow it.
 * Handle sends back unchanged any message whose NextExecutionDate is still in the future.
 * Otherwise it resolves the owner and component configuration and fills a ComponentBag. It then
 * invokes the component and branches on the outcome: a delayed retry, the error flows, or the
 * success flows. CreateNextFlows sends the component's OutputProcess once per next flow kind, and
 * once per document when it carries a document list. Handle stores the context and the log prefix
 * in fields, and CreateNextFlows reads them, so CreateNextFlows must only run after Handle has set
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using torrelio.MicroFlow.Model.Database;
using torrelio.MicroFlow.Model.Process;
using torrelio.MicroFlow.Util;
using NServiceBus;
using torrelio.MicroFlow.Core.Manager;
using System;

namespace torrelio.MicroFlow.Core.Handlers
{
    public class MessageHandler :
        IHandleMessages<MicroFlowProcess>
    {
        /// <summary>
        /// Set at the start of each Handle call so that CreateNextFlows can send through the same
        /// context without taking it as a parameter.
        /// </summary>
        private IMessageHandlerContext _context;

        /// <summary>
        /// The log prefix is owner name, then workflow kind and name, then component kind and name.
        /// For example, owner "A", workflow 1 named "W" and component 2 named "C" give "A; 1-W;
        /// 2-C;".
        /// </summary>
        private const string _componentMessageFormat = "{0}; {1}-{2}; {3}-{4};";

        private string _defaultMessage;

        public Task Handle(MicroFlowProcess message, IMessageHandlerContext context)
        {
            _context = context;

            // A deferred message goes back to the queue on every delivery until its date has
            // passed, so the component never runs early.
            if (message.NextExecutionDate > System.DateTime.Now)
            {
                return context.Send(message);
            }

            // Busca as configurações do owner
            message.OwnerConfig = ApplicationManager.Config.GetOwnerById(message.Owner);

            var bag = new ComponentBag();

            // InputProcess is the incoming message object itself, so later changes through
            // bag.InputProcess or through message touch the same instance.
            bag.InputProcess = message;
            bag.InputProcess.OwnerName = message.OwnerConfig.Name;
            bag.InputProcess.OwnerDescription = message.OwnerConfig.Description;
            bag.InputProcess.Attempts = message.Attempts;
            bag.InputProcess.Protocol = message.Protocol;
            bag.InputProcess.InsertDate = message.InsertDate;
            bag.InputProcess.Kind = message.Kind;
            bag.Parameters = message.Parameters;
            bag.Attempts = message.Attempts;
            // The log name joins the owner name and id with no separator, so owner "A" with id 5
            // uses the log "A5".
            bag.LogHelper = Manager.LogManager.GetLog(message.OwnerConfig.Name + message.OwnerConfig.Id.ToString());

            // Busca o tipo de componente com base no Kind da mensagem e passa a mensagem para o componente
            var component = message.OwnerConfig.GetComponentByKind(message.WorkFlowKind, message.Kind);
            bag.ComponentConfig = component;
            var componentType = ApplicationManager.GetComponentByName(component.ComponentName);

            _defaultMessage = string.Format(_componentMessageFormat, message.OwnerConfig.Name, message.WorkFlowKind, message.OwnerConfig.WorkFlows.FirstOrDefault(w => w.WorkFlowKind == message.WorkFlowKind).Name, component.Kind, component.ComponentName);

            bag.DefaultLogMessage = _defaultMessage;

            bag.LogHelper.Info("{0} Iniciando execução do componente", _defaultMessage);

            // The component reports its outcome through the bag, which is read below through
            // HasErrors, Attempts, Exception and OutputProcess.
            ComponentHelper.InvokeComponent(componentType, bag);

            if (bag.HasErrors)
            {
                // Only attempt values from 1 to 3 are retried. A value of 0, or of 4 or more,
                // falls through to the error flows instead.
                if(bag.Attempts > 0 && bag.Attempts <= 3)
                {
                    bag.InputProcess.Attempts = bag.Attempts;

                    bag.LogHelper.Info("{0} Executado com erro: Efetuando tentantiva {1}", _defaultMessage, bag.Attempts);

                    var sendOptions = new SendOptions();
                    // Setting the date on message also sets it on bag.InputProcess, since both are
                    // the same object. The resent message is then held by the date check above.
                    // With TimeSpan 0 the retry waits 30 seconds; with TimeSpan 10 it waits 10.
                    message.NextExecutionDate = DateTime.Now.AddSeconds(message.TimeSpan != 0 ? message.TimeSpan : 30);
                    return _context.Send(bag.InputProcess, sendOptions);
                }

                if (bag.Exception != null)
                    bag.LogHelper.Error("{0} Executado com erro: {1}", _defaultMessage, bag.Exception);

                bag.LogHelper.Info("{0} Executado com erro: {1}", _defaultMessage, bag.Exception);
                CreateNextFlows(bag, message, component.ErrorFlowKinds);
                
            }
            else
            {
                bag.LogHelper.Info("{0} Executado com sucesso.", _defaultMessage);
                CreateNextFlows(bag, message, component.FlowKinds);
            }


            return Task.CompletedTask;
        }

        /// <summary>
        /// Each flow kind in the list yields one send, or one send per document when
        /// OutputProcess.Documents is non-empty. For example, 2 flow kinds and 3 documents give 6
        /// sends. Nothing is sent when the component left no OutputProcess or no Document. An empty
        /// flow-kind list sends nothing.
        /// </summary>
        private void CreateNextFlows(ComponentBag bag, MicroFlowProcess process, List<int> flowKinds)
        {
            foreach (var flowKind in flowKinds)
            {
                if (bag.OutputProcess == null || string.IsNullOrEmpty(bag.OutputProcess.Document))
                    continue;

                if (bag.OutputProcess.Documents != null && bag.OutputProcess.Documents.Count > 0)
                {
                    // The same OutputProcess object is changed and re-sent for each document, once
                    // the previous send has finished. Only the Document value differs between sends.
                    foreach (var document in bag.OutputProcess.Documents)
                    {
                        bag.OutputProcess.Owner = bag.InputProcess.Owner;
                        bag.OutputProcess.InsertDate = System.DateTime.Now;
                        bag.OutputProcess.Kind = flowKind;
                        bag.OutputProcess.WorkFlowKind = process.WorkFlowKind;
                        bag.OutputProcess.WorkFlowName = process.WorkFlowName;
                        bag.OutputProcess.Protocol = process.Protocol;
                        // The attempt counter restarts at 0 for the next step. A failure there is
                        // then not retried by the 1-to-3 check in Handle unless the component
                        // raises the count.
                        bag.OutputProcess.Attempts = 0;
                        bag.OutputProcess.Parameters = bag.Parameters;
                        bag.OutputProcess.Document = document;

                        var sendOptions = new SendOptions();
                        // Every message sent from one process gets its Protocol as the message id,
                        // so all of them share the same id.
                        sendOptions.SetMessageId(bag.OutputProcess.Protocol.ToString());

                        // A positive TimeSpan schedules the next step. If Handle receives the sent
                        // message, its date check keeps requeuing it until that time.
                        if (bag.OutputProcess.TimeSpan > 0)
                        {
                            bag.OutputProcess.NextExecutionDate = DateTime.Now.AddSeconds(bag.OutputProcess.TimeSpan);
                            bag.LogHelper.Info("{0} Próximo componente agendando para execução a partir das: {1}", _defaultMessage, bag.OutputProcess.NextExecutionDate);
                        }

                        // Each send is awaited before the next document overwrites the shared
                        // OutputProcess, so every message is sent with its own Document value.
                        _context.Send(bag.OutputProcess, sendOptions).GetAwaiter().GetResult();
                    }
                }
                else
                {

                    bag.OutputProcess.Owner = bag.InputProcess.Owner;
                    bag.OutputProcess.InsertDate = System.DateTime.Now;
                    bag.OutputProcess.Kind = flowKind;
                    bag.OutputProcess.WorkFlowKind = process.WorkFlowKind;
                    bag.OutputProcess.WorkFlowName = process.WorkFlowName;
                    bag.OutputProcess.Protocol = process.Protocol;
                    bag.OutputProcess.Attempts = 0;
                    bag.OutputProcess.Parameters = bag.Parameters;

                    var sendOptions = new SendOptions();
                    sendOptions.SetMessageId(bag.OutputProcess.Protocol.ToString());

                    if (bag.OutputProcess.TimeSpan > 0)
                    {
                        bag.OutputProcess.NextExecutionDate = DateTime.Now.AddSeconds(bag.OutputProcess.TimeSpan);
                        bag.LogHelper.Info("{0} Próximo componente agendando para execução a partir das: {1}", _defaultMessage, bag.OutputProcess.NextExecutionDate);
                    }

                    _context.Send(bag.OutputProcess, sendOptions).GetAwaiter().GetResult();
                }
            }
        }
    }
}
