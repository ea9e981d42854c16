/*
 * Tests of the Engine. Some read the running shared system: its loaded config, its logs, and the
 * folders its steps write. Others call MessageHandler.Handle directly with NServiceBus.Testing's
 * TestableMessageHandlerContext. That context records each message the handler sends in
 * SentMessages instead of putting it on a queue, so the retry, error-flow and hold decisions can
 * be read from those messages. The remaining tests round-trip bodies through the compression
 * mutator, stop the scheduled workflows and both managers, and bound the time DocumentMonitor.Stop
 * takes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using NServiceBus.MessageMutator;
using NServiceBus.Testing;
using torrelio.MicroFlow.Core.Handlers;
using torrelio.MicroFlow.Core.Manager;
using torrelio.MicroFlow.Core.NServiceBus;
using torrelio.MicroFlow.Model.Database;
using torrelio.MicroFlow.Model.Process;
using torrelio.MicroFlow.Util;
using Xunit;
using static torrelio.MicroFlow.Tests.MicroFlowSystem;

namespace torrelio.MicroFlow.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test.
        /// </summary>
        public EngineTests() => EnsureStarted();

        [Fact]
        public void Start_loads_the_config_the_components_and_the_logs()
        {
            // O valor com '&' só chega inteiro se a Engine o codificou antes de ler o XML.
            Assert.Equal(At("arquivo&1"), ApplicationManager.Config.GetOwnerById(1).WorkFlows[0].Component[0].ComponentData.ToString());
            Assert.True(WaitFor(() => ReadShared(Log("log.txt")).Contains("Incialização do OwnerProcess finalizada.")));
            Assert.True(File.Exists(Log("Matriz", "log.txt")));
            // The logger configuration file must have been written into the bin folder under the
            // home directory.
            Assert.True(File.Exists(Path.Combine(Home, "bin", "torrelio.custom.logger.xml")));
        }

        [Fact]
        public void A_document_runs_both_steps_on_the_shared_and_the_custom_endpoint()
        {
            foreach (var owner in new[] { 1, 2 })
            {
                var message = new MicroFlowMessage { OwnerId = owner, Kind = 10, RawData = $"<Documento><Owner>{owner}</Owner></Documento>" };
                // Send's answer carries the protocol that names the document's output files,
                // traced in the two checks below.
                var answer = XmlHelper.XmlDeserialize<MicroFlowMessageReturn>(StandIn.Send(XmlHelper.XmlSerialize<MicroFlowMessage>(message, true)));

                var returned = At("ws", owner.ToString(), "10", answer.Protocol + ".xml");
                Assert.True(WaitFor(() => File.Exists(returned)), returned);
                Assert.Equal(message.RawData, ReadShared(returned));
                // Each owner's step writes into its own folder: arquivo&1 for owner 1, arquivo2
                // for owner 2.
                Assert.True(File.Exists(Path.Combine(owner == 1 ? At("arquivo&1") : At("arquivo2"), answer.Protocol + ".xml")));
            }
        }

        [Fact]
        public async Task A_failing_step_is_retried_up_to_three_times_then_follows_its_error_flows()
        {
            var context = new TestableMessageHandlerContext();
            var process = new MicroFlowProcess { Owner = 1, WorkFlowKind = 30, Kind = 1, Document = "<d/>", Protocol = Guid.NewGuid() };
            // First run, with Attempts at 0: the step fails and exactly one message must be sent.
            await new MessageHandler().Handle(process, context);

            var retry = context.SentMessages.Single().Message<MicroFlowProcess>();
            Assert.Equal(1, retry.Attempts);
            Assert.Equal(1, retry.Kind);
            // The retry must be scheduled between 25 and 31 seconds from now. The range leaves
            // slack for the time the test itself takes.
            Assert.InRange(retry.NextExecutionDate, DateTime.Now.AddSeconds(25), DateTime.Now.AddSeconds(31));

            context = new TestableMessageHandlerContext();
            // With Attempts at 3 the step is not retried again.
            await new MessageHandler().Handle(new MicroFlowProcess { Owner = 1, WorkFlowKind = 30, Kind = 1, Document = "<d/>", Attempts = 3, Protocol = process.Protocol }, context);

            var error = context.SentMessages.Single();
            // The document now goes to Kind 3 with Attempts reset to 0. Its message id is the
            // document's protocol, as the next check requires.
            Assert.Equal(3, error.Message<MicroFlowProcess>().Kind);
            Assert.Equal(0, error.Message<MicroFlowProcess>().Attempts);
            Assert.Equal(process.Protocol.ToString(), error.Options.GetMessageId());
        }

        [Fact]
        public async Task Each_document_goes_to_each_flow_kind_and_a_message_not_due_is_held()
        {
            var context = new TestableMessageHandlerContext();
            await new MessageHandler().Handle(new MicroFlowProcess { Owner = 1, WorkFlowKind = 30, Kind = 4, Document = "<d/>", Protocol = Guid.NewGuid() }, context);
            // A single handled message must lead to exactly four sends.
            Assert.Equal(4, context.SentMessages.Length);

            context = new TestableMessageHandlerContext();
            var held = new MicroFlowProcess { Owner = 1, WorkFlowKind = 30, Kind = 1, Document = "<d/>", NextExecutionDate = DateTime.Now.AddHours(1) };
            await new MessageHandler().Handle(held, context);
            // A message whose NextExecutionDate is an hour away is sent back as the very same
            // object. Its Attempts stay 0, so it is not treated as a failure.
            Assert.Same(held, context.SentMessages.Single().Message);
            Assert.Equal(0, held.Attempts);
        }

        [Fact]
        public async Task A_send_that_fails_fails_the_step_so_that_it_is_retried()
        {
            // Kind 4 sends several messages and kind 1 sends a retry, so both send paths are
            // covered. In each case the send's exception must come out of Handle rather than be
            // swallowed.
            foreach (var kind in new[] { 4, 1 })
                await Assert.ThrowsAsync<InvalidOperationException>(() => new MessageHandler().Handle(
                    new MicroFlowProcess { Owner = 1, WorkFlowKind = 30, Kind = kind, Document = "<d/>", Protocol = Guid.NewGuid() }, new FailingSendContext()));
        }

        private class FailingSendContext : TestableMessageHandlerContext
        {
            /// <summary>
            /// Every Send on this context fails, including the message-only Send extension methods,
            /// which end in this overload.
            /// </summary>
            public override Task Send(object message, SendOptions options) => Task.FromException(new InvalidOperationException("Fila indisponível"));
        }

        [Fact]
        public async Task The_compression_mutator_restores_what_it_compressed_and_leaves_plain_bodies()
        {
            // A thousand repeated bytes compress well, so the gzip body below must be shorter than
            // the original.
            var body = System.Text.Encoding.UTF8.GetBytes(new string('x', 1000));
            var outgoing = new MutateOutgoingTransportMessageContext(body, new object(), new System.Collections.Generic.Dictionary<string, string>(), null, null);
            var mutator = new TransportMessageCompressionMutator();
            await mutator.MutateOutgoing(outgoing);
            Assert.True(outgoing.OutgoingBody.Length < body.Length);

            // The outgoing headers are reused, so the compression header is present and the body
            // is decompressed.
            var incoming = new MutateIncomingTransportMessageContext(outgoing.OutgoingBody, outgoing.OutgoingHeaders);
            await mutator.MutateIncoming(incoming);
            Assert.Equal(body, incoming.Body);

            // Uma nova tentativa chega com o corpo comprimido e os headers da primeira.
            var retry = new MutateIncomingTransportMessageContext(outgoing.OutgoingBody, incoming.Headers);
            await mutator.MutateIncoming(retry);
            Assert.Equal(body, retry.Body);

            // With no compression header, MutateIncoming returns at once and the body is the same
            // array.
            var plain = new MutateIncomingTransportMessageContext(body, new System.Collections.Generic.Dictionary<string, string>());
            await mutator.MutateIncoming(plain);
            Assert.Equal(body, plain.Body);
        }

        [Fact]
        public void Scheduled_workflows_run_on_their_timer_until_Stop()
        {
            // The scheduled workflow must have written at least two files before the stop.
            Assert.True(WaitFor(() => Directory.Exists(At("agendado")) && Directory.GetFiles(At("agendado")).Length >= 2));
            // Stop só depois que os primeiros passos do Agent já rodaram, pois o ThreadManager é o mesmo.
            Assert.True(WaitFor(() => ReadShared(Log("1_Matriz", "log.txt")).Contains("Adicionado com sucesso")));

            ApplicationManager.Stop();
            // After Stop, ThreadManager must no longer list the Schedule thread.
            Assert.False(ThreadManager.Instance.VerifyThreadExists("Schedule"));
            Assert.Contains("Parando o InputProcess e todos os Owners.", ReadShared(Log("log.txt")));

            // The Agent shares the same process and is stopped through its own ApplicationManager.
            Agent.Core.Manager.ApplicationManager.Instance.Stop();
            Assert.Contains("Parando o agent", ReadShared(Log("log.txt")));
        }

        [Fact]
        public void Stalled_documents_check_logs_an_absent_database_and_the_engine_goes_on()
        {
            Assert.True(WaitFor(() => ReadShared(Log("logerror.txt")).Contains("SqlException")));
            Assert.Contains("Iniciando checkagem no banco SQLSERVER", ReadShared(Log("log.txt")));
            Assert.DoesNotContain("segredo", ReadShared(Log("log.txt")));

            // Stop não espera a pausa de cinco minutos entre as verificações.
            var monitor = new Core.MonitorDocuments.DocumentMonitor();
            monitor.Start();
            // Stop runs on another task, so a Stop that hangs fails the test after 20 seconds
            // instead of blocking it.
            Assert.True(Task.Run(monitor.Stop).Wait(20000));
        }
    }
}
