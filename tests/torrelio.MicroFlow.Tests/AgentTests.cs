using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static torrelio.MicroFlow.Tests.MicroFlowSystem;

namespace torrelio.MicroFlow.Tests
{
    public class AgentTests
    {
        public AgentTests() => EnsureStarted();

        [Fact]
        public void A1_Start_fetches_the_configuration_and_starts_a_send_and_a_return_thread_per_owner()
        {
            Assert.True(WaitFor(() => ReadShared(Log("log.txt")).Contains("XML de configuração recebido.")));
            var log = ReadShared(Log("log.txt"));
            Assert.Equal(2, Regex.Matches(log, "Executando processo de envio do Web Service.").Count);
            Assert.Equal(2, Regex.Matches(log, "Executando processo de retorno do Web Service.").Count);
            Assert.True(File.Exists(Log("1_Matriz", "log.txt")));
            Assert.True(File.Exists(Log("2_Filial", "log.txt")));
        }

        [Fact]
        public void A2_A_file_in_the_send_folder_is_read_in_its_charset_sent_and_deleted()
        {
            Assert.True(WaitFor(() => Directory.Exists(At("arquivo&1")) && Directory.GetFiles(At("arquivo&1")).Any(f => ReadShared(f).Contains("<Numero>77</Numero>"))));
            var sent = Directory.GetFiles(At("arquivo&1")).Select(ReadShared).First(c => c.Contains("<Numero>77</Numero>"));
            Assert.Contains("Descrição da operação de exportação", sent);
            Assert.False(File.Exists(At("envio", "pedido.xml")));
        }

        [Fact]
        public void A4_Returned_documents_are_saved_under_the_SaveNamePattern()
        {
            Assert.True(WaitFor(() => Directory.Exists(At("retorno")) && Directory.GetFiles(At("retorno"), "123_*.xml").Length == 1));
            Assert.Equal("<Documento><Numero>123</Numero></Documento>", ReadShared(Directory.GetFiles(At("retorno"), "123_*.xml")[0]));
            Assert.False(File.Exists(At("ws", "1", "10", "retorno.xml")));
        }

        [Fact]
        public void A3_A5_Table_processes_log_an_absent_database_and_refuse_invalid_table_names()
        {
            Assert.True(WaitFor(() => ReadShared(Log("2_Filial", "logerror.txt")).Contains("Nome de tabela inválido. Tabela: tb;DROP")));
            Assert.True(WaitFor(() => ReadShared(Log("2_Filial", "logerror.txt")).Contains("Erro ao inserir o documento no banco. Protocolo: 'filial'")));
            var errors = ReadShared(Log("2_Filial", "logerror.txt"));
            Assert.Contains("SqlException", errors);
            Assert.Contains("Nenhum banco de dados Oracle disponível", errors);
            Assert.True(WaitFor(() => ReadShared(Log("2_Filial", "log.txt")).Contains("Nome de tabela de integração inválido: 'tb retorno'")));
        }
    }
}
