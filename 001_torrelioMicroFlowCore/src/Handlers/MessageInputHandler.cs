/*
 * Turns an incoming MicroFlowInputProcess into the first MicroFlowProcess of the requested
 * workflow. The new message is addressed to that workflow's start component and carries the
 * input's document and protocol. It is sent through the owner's endpoint, so it depends on
 * ApplicationManager having registered that endpoint first.
 */
using System.Threading.Tasks;
using NServiceBus;
using torrelio.MicroFlow.Model.Database;
using torrelio.MicroFlow.Core.Manager;
using torrelio.MicroFlow.Model.SupportClasses;

namespace torrelio.MicroFlow.Core.Handlers
{
    public class MessageInputHandler :
    IHandleMessages<MicroFlowInputProcess>
    {
        public Task Handle(MicroFlowInputProcess message, IMessageHandlerContext context)
        {
            // Busca as configurações do owner
            message.OwnerConfig = ApplicationManager.Config.GetOwnerById(message.Owner);

            var owner = message.OwnerConfig;

            var workFlow = owner.WorkFlows.Find(wf => wf.WorkFlowKind == message.WorkFlowKind);

            // Cria a mensagem que será enviada para o owner
            var process = new MicroFlowProcess
            {
                Kind = workFlow.StartComponentKind,
                WorkFlowKind = workFlow.WorkFlowKind,
                WorkFlowName = workFlow.Name,
                Owner = message.Owner,
                Document = message.Document,
                InsertDate = System.DateTime.Now,
                Protocol = message.Protocol,
                Status = Enum.ProcessStatus.Start
            };

            var options = new SendOptions();
            // The message id is the input's Protocol, and MessageHandler later reuses the same id
            // for every step it sends.
            options.SetMessageId(message.Protocol.ToString());

            var ownerEndpoint = ApplicationManager.GetOwnerEndpoint(message.OwnerConfig);

            //Envia a mensagem para o componente de entrada do owner
            return ownerEndpoint.Send(process, options);
        }
    }
}
