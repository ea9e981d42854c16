/*
 * Tests of the running Agent, each checking the log files and folders of the shared
 * MicroFlowSystem through ReadShared, Log and At. The send and return threads work in the
 * background, so most checks are wrapped in WaitFor. WaitFor's boolean result is asserted, and
 * only then is the state it waited for inspected. One test builds its own SendProcess aimed at a
 * port with no listener, to see a failed send leave its file in the send folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using torrelio.MicroFlow.Agent.Core.Config;
using torrelio.MicroFlow.Agent.Core.Process;
using torrelio.MicroFlow.Core.Manager;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static torrelio.MicroFlow.Tests.MicroFlowSystem;

namespace torrelio.MicroFlow.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so EnsureStarted runs before
        /// every test, not once.
        /// </summary>
        public AgentTests() => EnsureStarted();

        [Fact]
        public void Start_fetches_the_configuration_and_starts_a_send_and_a_return_thread_per_owner()
        {
            // Only the return count is awaited. The send count below is taken from a single read
            // of the log made after that wait.
            Assert.True(WaitFor(() => Regex.Matches(ReadShared(Log("log.txt")), "Executando processo de retorno do Web Service.").Count == 3));
            var log = ReadShared(Log("log.txt"));
            Assert.Equal(3, Regex.Matches(log, "Executando processo de envio do Web Service.").Count);
            Assert.True(File.Exists(Log("1_Matriz", "log.txt")));
            Assert.True(File.Exists(Log("2_Filial", "log.txt")));
            // O owner 3 só tem processo de retorno.
            Assert.True(WaitFor(() => File.Exists(Log("3_Loja", "log.txt"))));
        }

        [Fact]
        public void A_file_in_the_send_folder_is_read_in_its_charset_sent_and_deleted()
        {
            // The sent file is picked out by its content, because its name in the arquivo&1 folder
            // is not known to the test.
            Assert.True(WaitFor(() => Directory.Exists(At("arquivo&1")) && Directory.GetFiles(At("arquivo&1")).Any(f => ReadShared(f).Contains("<Numero>77</Numero>"))));
            var sent = Directory.GetFiles(At("arquivo&1")).Select(ReadShared).First(c => c.Contains("<Numero>77</Numero>"));
            // The accented text must arrive unchanged, which checks that the file was decoded in
            // its own charset before being sent.
            Assert.Contains("Descrição da operação de exportação", sent);
            // A file that was sent successfully is deleted from the send folder.
            Assert.False(File.Exists(At("envio", "pedido.xml")));
        }

        [Fact]
        public void A_file_that_cannot_be_read_put_in_a_message_or_sent_stays_in_the_send_folder()
        {
            Assert.True(WaitFor(() => ReadShared(Log("1_Matriz", "logerror.txt")).Contains("Erro ao criar a messagem para o Web Service")));
            Assert.True(WaitFor(() => ReadShared(Log("1_Matriz", "logerror.txt")).Contains("Erro ao ler o documento")));
            // Both files whose reading or message building failed must still be in the send folder
            // afterwards.
            Assert.True(File.Exists(At("envio", "controle.xml")));
            Assert.Contains(At("envio", "quebrado.xml"), Directory.GetFiles(At("envio")));

            Directory.CreateDirectory(At("envio-falha"));
            File.WriteAllText(At("envio-falha", "falha.xml"), "<Documento><Numero>88</Numero></Documento>");
            // This process points at its own folder, envio-falha, so the failure here does not
            // touch the files of the shared send folder.
            var process = new Agent.Core.Config.Process { OwnerId = 1, OwnerName = "Matriz", Kind = 10, DirectoryConfig = new Model.Agent.DirectoryConfig { Path = At("envio-falha"), SearchNamePattern = "*.xml", QuantityFilesToSend = 5 } };
            // The constructor takes no web service URL, so the URL is supplied below by
            // reflection.
            var send = new SendProcess("Send_falha", new List<Agent.Core.Config.Process> { process }, 100, LogManager.GetLog("1_Matriz"));
            // Um Web Service fora do ar: uma porta em que ninguém escuta.
            typeof(SendProcess).GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(send, new MicroFlowAgent { WSUrl = "http://127.0.0.1:1/Service.asmx" });
            send.Start();
            // The error log must name the unreachable URL before the process is stopped.
            Assert.True(WaitFor(() => ReadShared(Log("1_Matriz", "logerror.txt")).Contains("Url: http://127.0.0.1:1/Service.asmx")));
            send.Stop();
            // After the failed send, the document is still in its folder.
            Assert.True(File.Exists(At("envio-falha", "falha.xml")));
        }

        [Fact]
        public void Returned_documents_are_saved_under_the_SaveNamePattern()
        {
            // Exactly one saved file may start with 123_, so a document saved twice also fails the
            // test.
            Assert.True(WaitFor(() => Directory.Exists(At("retorno")) && Directory.GetFiles(At("retorno"), "123_*.xml").Length == 1));
            Assert.Equal("<Documento><Numero>123</Numero></Documento>", ReadShared(Directory.GetFiles(At("retorno"), "123_*.xml")[0]));
            Assert.False(File.Exists(At("ws", "1", "10", "retorno.xml")));
        }

        [Fact]
        public void Table_processes_log_an_absent_database_and_refuse_invalid_table_names()
        {
            // A table name holding a semicolon must be refused with this message, not passed to
            // the database.
            Assert.True(WaitFor(() => ReadShared(Log("2_Filial", "logerror.txt")).Contains("Nome de tabela inválido. Tabela: tb;DROP")));
            Assert.True(WaitFor(() => ReadShared(Log("2_Filial", "logerror.txt")).Contains("Erro ao inserir o documento no banco. Protocolo: 'filial'")));
            var errors = ReadShared(Log("2_Filial", "logerror.txt"));
            // One owner's processes reach SQL Server and Oracle. Both errors must be logged: the
            // second one is the message thrown by the Oracle client's Open.
            Assert.Contains("SqlException", errors);
            Assert.Contains("Nenhum banco de dados Oracle disponível", errors);
            // A name with a space is refused as an integration table name, and this is written to
            // log.txt, not logerror.txt.
            Assert.True(WaitFor(() => ReadShared(Log("2_Filial", "log.txt")).Contains("Nome de tabela de integração inválido: 'tb retorno'")));
        }
    }
}
