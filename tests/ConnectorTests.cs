/*
 * Runs a connector's Main on a task of the test process and plays the host against it over a
 * command pipe with a unique name. Connector sends one request and reads one reply, making a data
 * pipe for each EXECUTE and reading it to its end when data is expected. The tests cover a full
 * session from CONNECT to TERMINATE, including the trace file, the log file and the execution
 * history it leaves behind, the governance connector's Main, and the error replies for bad input.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using QvQVXConnector;
using Renrebex.Deployment.ExecutionHistory;
using Xunit;

namespace brivaTro.Tests
{
    public class ConnectorTests
    {
        [Fact]
        public void ServesAPackageUntilTerminate()
        {
            var package = TestPackage.Copy();
            using (var connector = new Connector())
            {
                Assert.Equal(QvxResult.QVX_OK, connector.Connect(TestPackage.ConnectionString(package, "Configuration=SalesDemo.0.Targets.xml[Test];TraceFile=" + Path.Combine(package, "trace.log"))).Result);

                var tables = connector.Execute("TABLES");
                Assert.Contains("Load.WriteSales", tables);
                Assert.Contains("Report.WriteRegions", tables);
                var columns = connector.Execute("COLUMNS", "TABLE_NAME=Report.WriteRegions");
                Assert.Contains("Manager", columns);
                Assert.Contains("QVX_TEXT", columns);
                // SELECT * returns exactly the bytes of the file in the Test configuration's
                // folder.
                Assert.Equal(Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(package, "external", "test", "regions.qvx"))), connector.Execute("SELECT * FROM Report.WriteRegions"));

                Assert.Equal(QvxResult.QVX_OK, connector.Send(new QvxRequest { Command = QvxCommand.QVX_DISCONNECT }).Result);
                Assert.Equal(QvxResult.QVX_OK, connector.Send(new QvxRequest { Command = QvxCommand.QVX_TERMINATE }).Result);
                // The wait succeeds only if Main returned within ten seconds of TERMINATE, which
                // also means the log file below has been written.
                Assert.True(connector.Main.Wait(10000));
            }
            Assert.True(File.Exists(Path.Combine(package, "trace.log")));
            Assert.True(File.Exists(Path.Combine(Renrebex.Deployment.Utils.GetUserAppDataPath(), "brivaTro.log")));

            var history = new DataflowExecutionLogger();
            history.Load();
            // The run is recorded in the execution history with this package's path and a success
            // flag.
            Assert.Contains(history.DataflowExecutions, e => e.PackagePath == package && e.Success);
        }

        [Fact]
        public void GovernanceConnectorServesAPackage()
        {
            using (var connector = new Connector(QlikViewGovernanceConnector.Program.Main))
            {
                Assert.Equal(QvxResult.QVX_OK, connector.Connect(TestPackage.ConnectionString(TestPackage.Copy())).Result);
                var tables = connector.Execute("TABLES");
                Assert.Contains("Load.WriteSales", tables);
                Assert.Contains("Report.WriteRegions", tables);
                connector.Send(new QvxRequest { Command = QvxCommand.QVX_TERMINATE });
                Assert.True(connector.Main.Wait(10000));
            }
        }

        [Fact]
        public void ErrorsAreReplied()
        {
            var package = TestPackage.Copy();
            using (var connector = new Connector())
            {
                // EXECUTE before CONNECT is refused before its parameters are used, so "none"
                // never has to name a real data pipe.
                Assert.Equal(QvxResult.QVX_CONNECT_ERROR, connector.Send(new QvxRequest { Command = QvxCommand.QVX_EXECUTE, Parameters = new[] { "TABLES", "none" } }).Result);
                var reply = connector.Connect("PackagePath=" + package + ";oops");
                Assert.Equal(QvxResult.QVX_CONNECT_ERROR, reply.Result);
                Assert.Equal("Parameter \"oops\" has no value, or misplaced semicolon.", reply.ErrorMessage);
                reply = connector.Connect(TestPackage.ConnectionString(package).Replace("ProjectName=SalesDemo;", ""));
                Assert.Equal(QvxResult.QVX_CONNECT_ERROR, reply.Result);
                Assert.Equal("Missing ProjectName.", reply.ErrorMessage);
                Assert.Equal(QvxResult.QVX_UNSUPPORTED_COMMAND, connector.Send(new QvxRequest { Command = QvxCommand.QVX_EDIT_CONNECT }).Result);

                // The reply is not checked; the queries below only need a live connection.
                connector.Connect(TestPackage.ConnectionString(package));
                // A DELETE is refused, and so is a SELECT that names a column, while SELECT * is
                // accepted above.
                Assert.Equal(QvxResult.QVX_SYNTAX_ERROR, connector.Reply("DELETE FROM Load.WriteSales").Result);
                Assert.Equal(QvxResult.QVX_SYNTAX_ERROR, connector.Reply("SELECT Region FROM Load.WriteSales").Result);
                reply = connector.Reply("SELECT Region FROM Nope");
                Assert.Equal(QvxResult.QVX_TABLE_NOT_FOUND, reply.Result);
                Assert.Equal("The table 'Nope' could not be found.", reply.ErrorMessage);
                connector.Send(new QvxRequest { Command = QvxCommand.QVX_TERMINATE });
            }
        }

        /// <summary>
        /// Plays QlikView's part against a connector's Main (brivaTro.Program.Main unless another
        /// is given), run on a task of this process.
        /// </summary>
        private class Connector : IDisposable
        {
            /// <summary>
            /// A fresh Guid for each instance keeps the pipe names of different connectors apart.
            /// </summary>
            private readonly string name = "connector-test-" + Guid.NewGuid().ToString("N");
            private readonly CommandPipe pipe;
            public readonly Task Main;

            public Connector(Action<string[]> main = null)
            {
                pipe = new CommandPipe(name);
                // The pipe is created before the task starts, so its name exists when Main
                // connects to it; Main's argument array holds only that name, which is therefore
                // also the last argument.
                Main = Task.Run(() => (main ?? Program.Main)(new[] { name }));
            }

            public QvxReply Send(QvxRequest request)
            {
                pipe.SendPacket(request);
                return QvxReply.Parse(pipe.ReadPacket());
            }

            public QvxReply Connect(string connectionString)
            {
                return Send(new QvxRequest { Command = QvxCommand.QVX_CONNECT, Parameters = new[] { connectionString }, Options = new QvxConnectOptions() });
            }

            /// <summary>
            /// Creates the data pipe but never reads it, so it suits queries expected to be
            /// refused; the pipe is disposed on return.
            /// </summary>
            public QvxReply Reply(string query)
            {
                using (var data = new DataPipe(name + "-data"))
                {
                    return SendExecute(query);
                }
            }

            /// <summary>The text of what arrives on the data pipe after a QVX_OK reply.</summary>
            public string Execute(params string[] query)
            {
                // The data pipe must exist before EXECUTE is sent so the connector can open it;
                // CopyTo reads until the connector closes its end.
                using (var data = new DataPipe(name + "-data"))
                {
                    Assert.Equal(QvxResult.QVX_OK, SendExecute(query).Result);
                    var received = new MemoryStream();
                    data.GetStream().CopyTo(received);
                    return Encoding.UTF8.GetString(received.ToArray());
                }
            }

            /// <summary>EXECUTE with the query, the data pipe's name, then any extra parameters.</summary>
            private QvxReply SendExecute(params string[] query)
            {
                // Execute("COLUMNS", "TABLE_NAME=Report.WriteRegions") sends ["COLUMNS",
                // "<name>-data", "TABLE_NAME=Report.WriteRegions"], matching parameters 0, 1 and 2
                // in Program.Execute.
                return Send(new QvxRequest { Command = QvxCommand.QVX_EXECUTE, Parameters = new[] { query[0], name + "-data" }.Concat(query.Skip(1)).ToArray() });
            }

            public void Dispose()
            {
                // Disposes only the command pipe and does not wait for Main; tests that need Main
                // to end wait on it themselves.
                pipe.Dispose();
            }
        }
    }
}
