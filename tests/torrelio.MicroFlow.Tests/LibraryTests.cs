/*
 * Unit tests for the MicroFlow libraries: logging, XML and file helpers, config parameter lookup,
 * certificate and custom DLL loading, SQLite and database helpers, and the model's clone and
 * lookup methods. Most tests call the helpers directly. The logging and ConfigParameters tests
 * first call EnsureStarted from MicroFlowSystem, so they run against the one Engine, Service and
 * Agent started for the whole run. They read or write files under that system's Home folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using torrelio.MicroFlow.Core.Manager;
using torrelio.MicroFlow.Data.Oracle;
using torrelio.MicroFlow.Data.SQLite;
using torrelio.MicroFlow.Data.SQLServer;
using torrelio.MicroFlow.Model.Agent;
using torrelio.MicroFlow.Model.Config;
using torrelio.MicroFlow.Model.Database;
using torrelio.MicroFlow.Model.Process;
using torrelio.MicroFlow.Model.Settings;
using torrelio.MicroFlow.Model.Util;
using torrelio.MicroFlow.Util;
using Xunit;
using static torrelio.MicroFlow.Tests.MicroFlowSystem;

namespace torrelio.MicroFlow.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void Errors_go_to_the_error_log_and_the_rest_to_the_log()
        {
            // The log files only exist once the shared system has started, and the owner named
            // Matriz comes from the configuration written during that start.
            EnsureStarted();
            var log = LogManager.GetLog("Matriz1");
            log.Info("Teste info {0}", 1);
            log.Error("Teste erro {0}", 2);
            log.Fatal("Teste fatal");

            // The error log is polled with WaitFor, so a delay before the entry appears is
            // tolerated. The other files are read only once the error entry is there. Every file
            // is read with ReadShared, so files that are still open can be read.
            Assert.True(WaitFor(() => ReadShared(Log("Matriz", "logerror.txt")).Contains("Teste erro 2")));
            var info = ReadShared(Log("Matriz", "log.txt"));
            Assert.Contains("Teste info 1", info);
            Assert.Contains("Teste fatal", info);
            // Error entries go only to logerror.txt, while Info and Fatal entries go to log.txt.
            Assert.DoesNotContain("Teste erro", info);
            // The Web Service side writes to its own log under bin/Log, separate from the owner
            // logs under Home/Log.
            Assert.Contains("Web Service escutando em", ReadShared(Path.Combine(Home, "bin", "Log", "log.txt")));
        }
    }

    public class UtilTests
    {
        /// <summary>
        /// The elements are namespaced with the n prefix, yet the unprefixed XPaths in the tests
        /// below still find them.
        /// </summary>
        private const string Nota = "<n:Nota xmlns:n=\"urn:nota\"><n:Numero>42</n:Numero><n:Itens><n:Item>1</n:Item><n:Item>2</n:Item></n:Itens></n:Nota>";

        [Fact]
        public void XmlHelper_serializes_and_looks_up_values()
        {
            // AdditionalData is wrapped in CData, so the markup inside it is written as a CDATA
            // section instead of being escaped.
            var message = new MicroFlowMessageReturn { Success = true, MessageCode = MessageEnum.WS_AcceptedMessage, AdditionalData = new CData("<a>&</a>") };
            var xml = XmlHelper.XmlSerialize<MicroFlowMessageReturn>(message, true);
            Assert.Contains("<![CDATA[<a>&</a>]]>", xml);
            Assert.DoesNotContain("xmlns", xml);
            // A leading byte order mark does not stop deserialization.
            Assert.Equal("<a>&</a>", XmlHelper.XmlDeserialize<MicroFlowMessageReturn>("\uFEFF" + xml).AdditionalData.ToString());
            // A root element that does not match the target type throws XmlException instead of
            // returning null.
            Assert.Throws<System.Xml.XmlException>(() => XmlHelper.XmlDeserialize<MicroFlowMessage>("<Outro/>"));

            Assert.Equal("42", XmlHelper.GetValueByXPathComplete(Nota, "/Nota/Numero", true));
            // XPath expressions that yield a boolean or a number come back as text. Here count
            // equals 2 gives "True", and sum 1+2=3 div 2 gives "1.5".
            Assert.Equal("True", XmlHelper.GetValueByXPathComplete(Nota, "count(/Nota/Itens/Item) = 2", true));
            Assert.Equal("1.5", XmlHelper.GetValueByXPathComplete(Nota, "sum(/Nota/Itens/Item) div 2", true));
            // GetValueByXPath2 accepts max, which is an XPath 2 function.
            Assert.Equal("2", XmlHelper.GetValueByXPath2(Nota, "max(/Nota/Itens/Item)"));
            Assert.Contains("<Numero>7</Numero>", XmlHelper.SetValueByXpath(Nota, "/Nota/Numero", "7"));
            // A path that matches nothing leaves the document as it was, so Numero is still 42.
            Assert.Contains("<Numero>42</Numero>", XmlHelper.SetValueByXpath(Nota, "/Nota/Falta", "7"));
            // FormatXml puts each child element on a new line, indented by two spaces.
            Assert.Contains(Environment.NewLine + "  <b", XmlHelper.FormatXml("<a><b/></a>"));
            Assert.Equal("texto", XmlHelper.BinDeserialize<string>(XmlHelper.BinSerialize("texto")));
        }

        [Fact]
        public void FileHelper_reads_in_the_detected_charset_and_fills_name_patterns()
        {
            var path = Path.GetTempFileName();
            // The file is written as ISO-8859-1 bytes. Reading the accented text back intact shows
            // that ReadFile does not assume UTF-8.
            File.WriteAllBytes(path, System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes("Descrição da operação: emissão, situação e região não são válidas."));
            Assert.Equal("Descrição da operação: emissão, situação e região não são válidas.", FileHelper.ReadFile(path));
            Assert.Equal("<a/>", FileHelper.RemoveBOM("\uFEFF<a/>"));

            // Each token is replaced in place: the XPath token gives 42 and {Year} gives the
            // current year, so the result is 42_<year>.xml.
            Assert.Equal("42_" + DateTime.Now.ToString("yyyy") + ".xml", FileHelper.GetNameFilePattern("{xpath|/Nota/Numero|}_{Year}.xml", Nota));
            // The call runs in a task with a 10-second wait, so a hang fails the test instead of
            // blocking the run. The XPath token is matched whatever the case of its name.
            var named = System.Threading.Tasks.Task.Run(() => FileHelper.GetNameFilePattern("Pedido_{XPath|/Nota/Numero|}_{XPath|/Nota/Itens/Item|}.xml", Nota));
            Assert.True(named.Wait(10000));
            // Item matches two nodes, and the first value, 1, is the one used.
            Assert.Equal("Pedido_42_1.xml", named.Result);
            // The parameters of valuetxt are the separator ;, the line key 02 and field index 2.
            // On line "02;X;99" the fields are 02, X, 99, so index 2 gives 99.
            Assert.Equal("nf-99.txt", FileHelper.GetNameFilePattern("nf-{valuetxt|;§02§2|}.txt", "01;A;B\n02;X;99\n"));
            // When no line starts with the key, the result is an empty string rather than null.
            Assert.Equal("", FileHelper.GetValueText("01;A", "02", ";", 1));
            Assert.Matches("^[0-9a-f-]{36}$", FileHelper.GetNameFilePattern("{Guid}"));
        }

        [Fact]
        public void ConfigParametersHelper_finds_a_value_across_the_owners_or_in_one()
        {
            EnsureStarted();
            // This overwrites ConfigParameters.xml in the shared Config folder. Owner 1 has an
            // empty value and owner 2 has a value.
            File.WriteAllText(Path.Combine(Home, "Config", "ConfigParameters.xml"), @"<MicroFlowConfig>
  <Owner Id=""1""><ConfigParameters><ConfigParameter><Name>Vazio</Name><Value></Value></ConfigParameter></ConfigParameters></Owner>
  <Owner Id=""2""><ConfigParameters><ConfigParameter><Name>Vazio</Name><Value>segundo</Value></ConfigParameter></ConfigParameters></Owner>
</MicroFlowConfig>");
            // A lookup across all owners skips the empty value and returns the value from owner 2.
            Assert.Equal("segundo", ConfigParametersHelper.Instance.FindValue("Vazio"));
            Assert.Null(ConfigParametersHelper.Instance.FindValue("Nenhum"));
            // The lookup for a single owner reads the PastaRetorno value that Start wrote into
            // MicroFlowConfig.xml for owner 1.
            Assert.Equal(At("ws", "1", "10"), ConfigParametersHelper.Instance.FindValue(ApplicationManager.Config.GetOwnerById(1), "PastaRetorno"));
        }

        [Fact]
        public void CertificateLoader_loads_a_pfx_file_once_and_looks_in_the_store_by_name()
        {
            var pfx = Path.Combine(Home, "bin", "Data", "teste.pfx");
            var certificate = CertificateLoader.Instance.LoadCertificateOnStore("pfx", pfx, "senha", true);
            Assert.Equal("CN=MicroFlow Teste", certificate.Subject);
            // The second call passes no path and no password, yet returns the same instance. The
            // certificate is cached under the name "pfx".
            Assert.Same(certificate, CertificateLoader.Instance.LoadCertificateOnStore("pfx", null, null, true));
            // An unknown name, with loading from file turned off, gives null.
            Assert.Null(CertificateLoader.Instance.LoadCertificateOnStore("Nenhum", null, null, false));
        }
    }

    public class CoreLibraryTests
    {
        [Fact]
        public void CustomManager_creates_the_class_from_a_dll_beside_the_core()
        {
            var custom = CustomManager.GetCustomAssemblyInstance("torrelio.MicroFlow.TestComponent.dll", "Upper");
            // Execute returns the arguments in upper case, joined with a pipe.
            Assert.Equal("A|B", custom.Execute("a", "b"));
            // A second request for the same DLL and class returns the cached instance.
            Assert.Same(custom, CustomManager.GetCustomAssemblyInstance("torrelio.MicroFlow.TestComponent.dll", "Upper"));
        }
    }

    public class DataTests
    {
        [Fact]
        public void SQLite_writes_and_reads_back_through_the_dao_helper()
        {
            // Each run gets a new database file in the temp folder, named with a Guid.
            var dao = SQLiteDaoManager.Instance.GetDaoHelper(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            dao.ExecuteNonQuery("CREATE TABLE Doc (Id INTEGER, Texto TEXT, Dados BLOB)");
            dao.ExecuteNonQuery("INSERT INTO Doc VALUES (@id, @texto, @dados)", new List<SQLiteParameter>
            {
                new SQLiteParameter("@id", 1), new SQLiteParameter("@texto", "ação"), new SQLiteParameter("@dados", System.Text.Encoding.UTF8.GetBytes("blob"))
            });

            var table = dao.ExecuteReader("SELECT Id, Texto, Dados FROM Doc WHERE Id = @id", new List<SQLiteParameter> { new SQLiteParameter("@id", 1) }).Tables[0];
            // Every column comes back as a string. The integer is read as "1" and the UTF-8 blob
            // is decoded back to "blob".
            Assert.Equal(new object[] { "1", "ação", "blob" }, table.Rows[0].ItemArray);
            // A query with no matching rows gives an empty table, not a null one.
            Assert.Empty(dao.ExecuteReader("SELECT * FROM Doc WHERE Id = 2").Tables[0].Rows);
            Assert.Equal("1", dao.ExecuteScalar("SELECT COUNT(*) FROM Doc", null));
        }

        [Fact]
        public void SQLHelper_converts_values_and_both_helpers_refuse_an_absent_database()
        {
            Assert.Null(SQLHelper.GetValueInt(DBNull.Value));
            // Each converter accepts the types in which a provider may return values: a long 5L
            // becomes the int 5. DBNull, and an empty string for a Guid, become null.
            Assert.Equal(5, SQLHelper.GetValueInt(5L));
            Assert.Equal(5L, SQLHelper.GetValueLong("5"));
            Assert.Null(SQLHelper.GetValueGuid(""));
            Assert.Equal(Guid.Empty, SQLHelper.GetValueGuid(Guid.Empty.ToString()));
            Assert.Equal(new DateTime(2020, 1, 2), SQLHelper.GetValueDateTime(new DateTime(2020, 1, 2)));
            Assert.True(SQLHelper.GetValueBoolean(1));
            Assert.Null(SQLHelper.GetValueBoolean(DBNull.Value));

            // Both constructors connect at once, so an unreachable target fails in the
            // constructor, with SqlException for SQL Server and InvalidOperationException for
            // Oracle.
            Assert.Throws<System.Data.SqlClient.SqlException>(() => new SQLHelper("Server=localhost,1;Database=MicroFlow;Connect Timeout=2"));
            Assert.Throws<InvalidOperationException>(() => new OracleHelper("Data Source=(DESCRIPTION=(ADDRESS=(HOST=localhost)))"));
        }
    }

    public class ModelTests
    {
        [Fact]
        public void Owner_Clone_copies_deeply_and_keeps_the_id_only_when_asked()
        {
            var owner = new Owner
            {
                Id = 7, Name = "Matriz", CustomEndpoint = "matriz",
                SendConfiguration = new SendConfig { DirectoryConfig = new DirectoryConfig { Path = "/envio" }, MicroFlowConfigurations = { new MicroFlowConfiguration { WorkFlowKind = 1 } } },
                ReturnConfiguration = new ReturnConfig { DatabaseConfig = new DatabaseConfig { Provider = "SQLSERVER" } },
                ConfigParameters = { new ConfigParameter { Name = "a", Value = "1" } },
                WorkFlows = { new WorkFlow { WorkFlowKind = 10, Component = { new MicroFlowComponent { Kind = 1, FlowKinds = { 2 } } } } }
            };

            // Clone(true) keeps the Id, and Clone(false) resets it to 0. Both leave CustomEndpoint
            // empty in the copy.
            var copy = owner.Clone(true);
            Assert.Equal(7, copy.Id);
            Assert.Equal(0, owner.Clone(false).Id);
            Assert.Equal("", copy.CustomEndpoint);
            Assert.NotSame(owner.SendConfiguration.DirectoryConfig, copy.SendConfiguration.DirectoryConfig);
            Assert.NotSame(owner.SendConfiguration.MicroFlowConfigurations[0], copy.SendConfiguration.MicroFlowConfigurations[0]);
            Assert.NotSame(owner.ConfigParameters[0], copy.ConfigParameters[0]);
            // FriendlyName is taken from Name.
            Assert.Equal("a", copy.ConfigParameters[0].FriendlyName);

            // The copy's FlowKinds list is separate, so adding 3 to it leaves the original as [2].
            copy.WorkFlows[0].Component[0].FlowKinds.Add(3);
            Assert.Equal(new[] { 2 }, owner.GetComponentByKind(10, 1).FlowKinds);
            // A workflow kind that exists with a component kind that does not gives null.
            Assert.Null(owner.GetComponentByKind(10, 9));
            Assert.Single(new WorkFlowComponents { Components = owner.WorkFlows[0].Component }.Clone().Components);
        }

        [Fact]
        public void Send_and_return_types_follow_the_directory_then_the_provider()
        {
            var owner = new Owner();
            // An owner with no send configuration reports "-".
            Assert.Equal("-", owner.GetSendType());
            owner.SendConfiguration = new SendConfig { DirectoryConfig = new DirectoryConfig(), DatabaseConfig = new DatabaseConfig { Provider = "SQLSERVER" } };
            owner.ReturnConfiguration = new ReturnConfig { DatabaseConfig = new DatabaseConfig { Provider = "SQLSERVER" } };
            // When both a directory and a database are configured, the directory decides the send
            // type.
            Assert.Equal("Directory", owner.GetSendType());
            Assert.Equal("SQL Server", owner.GetReturnType());
            owner.ReturnConfiguration.DatabaseConfig.Provider = "ORACLE";
            Assert.Equal(SendReturnType.Oracle, owner.GetReturnTypeEnum());
        }

        [Fact]
        public void Config_lookups_texts_and_reflection_clone()
        {
            var config = new MicroFlowConfig { Owners = { new Owner { Id = 1 }, new Owner { Id = 2 } } };
            // Owners are found by their Id, not by their position in the list.
            Assert.Same(config.Owners[1], config.GetOwnerById(2));
            Assert.Null(config.GetOwnerById(3));

            var parameters = new DbParams { DBParams = { new DbParam { Name = "a", Value = "1" }, new DbParam { Name = "b", Value = "2" } } };
            // Each parameter is written as "Name: x - Value: y", joined by a comma and a space. An
            // empty list gives "".
            Assert.Equal("Name: a - Value: 1, Name: b - Value: 2", parameters.ToString());
            Assert.Equal("", new DbParams().ToString());

            var item = new ConfigParameter { Name = "i" };
            var original = new Clonable { Text = "x", Parameter = new ConfigParameter { Name = "p" }, Items = new List<ConfigParameter> { item }, Map = new Dictionary<string, ConfigParameter> { ["m"] = item } };
            // The reflection clone copies the objects in fields, in list items and in dictionary
            // values, while the original keeps its own instances.
            var clone = (Clonable)original.Clone();
            Assert.Equal("x", clone.Text);
            Assert.NotSame(original.Parameter, clone.Parameter);
            Assert.Same(item, original.Items[0]);
            Assert.NotSame(item, clone.Items[0]);
            Assert.Equal("i", clone.Items[0].Name);
            Assert.Same(item, original.Map["m"]);
            Assert.NotSame(item, clone.Map["m"]);
            // A field that is null in the source stays null in the clone.
            Assert.Null(((Clonable)new Clonable { Text = "y" }.Clone()).Items);

            var logger = XmlHelper.XmlSerialize<LoggerConfig>(new LoggerConfig { Appender = { new Appender() } });
            // A default Appender serializes with the MinimalLock type of the custom file appender.
            Assert.Contains("torrelio.custom.log4net.Appender.FileAppender+MinimalLock", logger);
        }

        /// <summary>
        /// Has a string field, an object field, a list and a dictionary, so that each kind of field
        /// goes through the CustomClonable copy.
        /// </summary>
        public class Clonable : CustomClonable
        {
            public string Text;
            public ConfigParameter Parameter;
            public List<ConfigParameter> Items;
            public Dictionary<string, ConfigParameter> Map;
        }
    }
}
