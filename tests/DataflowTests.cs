/*
 * Tests dataflow runs against copies of the test package and of an engine whose etask.exe is
 * replaced by a shell script. Most scripts write their arguments or lines to standard error, where
 * they reach the messages log or the kept error lines, so the tests can check argument order,
 * environment values, quoting and the handling of a failed run. Other tests check the order in
 * which PipeOutput finds the output file, how RuleCode is read into columns, and that each change
 * to a watched file raises one event.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace brivaTro.Tests
{
    public class DataflowTests
    {
        [Fact]
        public void EtaskGetsTheOptions()
        {
            var package = TestPackage.Copy();
            // Each argument is printed in brackets, so the log shows exactly where one argument
            // ends; "Who=A B" shows up as [Who=A B], a single argument.
            var engine = EngineWithEtask("for a; do printf '[%s]' \"$a\" >&2; done");
            var logs = Path.Combine(package, "logs");
            var dataflow = TestPackage.Dataflow(package,
                "Configuration=SalesDemo.0.Targets.xml[Prod];DataflowSteps=Load,Report;Parameter=Who=A B;Parameter=Empty=;EncryptedParameter=Key=xyz;LogOutputDirectory=" + logs, engine);

            Assert.True(dataflow.Execute());
            // Expected order: flow (-x), package (-D), project (-p), version (-V), statistics log
            // in LogOutputDirectory (-l) and substitution file (-S), then configuration, steps,
            // each parameter and each encrypted parameter; an empty parameter value still passes
            // "Empty=".
            Assert.Equal(string.Format("[-x][LoadSales][-D][{0}][-p][SalesDemo][-V][0][-l][{1}][-S][{2}.rpx-sub.xml][--configuration][SalesDemo.0.Targets.xml[Prod]]" +
                                       "[--steps][Load,Report][--parameter][Who=A B][--parameter][Empty=][--encryptedParameter][Key=xyz]",
                                       package, Path.Combine(logs, "LoadSales.statistics.log"), TestPackage.Flow),
                         File.ReadAllText(Path.Combine(logs, "LoadSales.messages.log")));
        }

        [Fact]
        public void ConfigRunsTheParameterizerFirst()
        {
            var package = TestPackage.Copy();
            // Echoing $EXTRA shows whether the EnvValue setting reached etask's environment.
            var engine = EngineWithEtask("echo \"$EXTRA $*\" >&2");
            var datascript = Path.Combine(engine, "bin", "datascript.exe");
            // Its standard error overflows the pipe before its standard output ends.
            File.WriteAllText(datascript, "#!/bin/sh\necho \"$@\"\n" + TestPackage.FloodStandardError + File.ReadAllText(datascript));
            var config = Path.Combine(package, "configurations", "SalesDemo.0.Targets.xml");
            var dataflow = TestPackage.Dataflow(package, "Config=" + config + ";ValueSet=Prod;ParamValue=OutDir=x;EnvValue=EXTRA=extra", engine);

            // Run on a task with a 30-second limit, so a run blocked on full output pipes fails
            // the test instead of hanging it.
            var run = Task.Run(() => dataflow.Execute());
            Assert.True(run.Wait(30000) && run.Result);
            // The arguments echoed by datascript end up in Last20Errors: ValueSet gives "-s Prod"
            // and ParamValue=OutDir=x gives "-p OutDir x".
            Assert.Contains("-s Prod", dataflow.Last20Errors);
            Assert.Contains("-p OutDir x", dataflow.Last20Errors);
            var messages = File.ReadAllText(Path.Combine(package, "external", "LoadSales.messages.log"));
            Assert.StartsWith("extra ", messages);
            // With Config and ValueSet, etask gets the .rpx-sub-exp.xml file instead of the
            // .rpx-sub.xml file.
            Assert.Contains("-S " + TestPackage.Flow + ".rpx-sub-exp.xml", messages);
        }

        [Fact]
        public void NamesWithSpacesReachTheToolsWhole()
        {
            var package = TestPackage.Copy();
            // The flow folder and both of its files are renamed so that every path that names the
            // flow contains a space.
            var flow = TestPackage.Flow.Replace("LoadSales", "Load Sales");
            Directory.Move(Path.Combine(package, TestPackage.Flow), Path.Combine(package, flow));
            File.Move(Path.Combine(package, flow, TestPackage.Flow + ".rpx"), Path.Combine(package, flow, flow + ".rpx"));
            File.Move(Path.Combine(package, flow, TestPackage.Flow + ".rpx-sub.xml"), Path.Combine(package, flow, flow + ".rpx-sub.xml"));
            var connectionString = TestPackage.ConnectionString(package, "", EngineWithEtask("for a; do printf '[%s]' \"$a\" >&2; done")).Replace("LoadSales", "Load Sales");
            var dataflow = new QvxDataflow(Connection.ParseConnectionString(connectionString));

            // eflowsubst fails unless it gets the .rpx file name as one argument.
            dataflow.UpdateSubstitutionFile();
            Assert.True(dataflow.Execute());
            // The bracketed output shows "Load Sales" arriving as one argument.
            Assert.StartsWith("[-x][Load Sales][-D]", File.ReadAllText(Path.Combine(package, "external", "Load Sales.messages.log")));
        }

        [Fact]
        public void AFailedRunKeepsTheLastTwentyLogLines()
        {
            // The script writes 25 lines to standard error and then exits with code 1.
            var dataflow = TestPackage.Dataflow(TestPackage.Copy(), "", EngineWithEtask("i=1; while [ $i -le 25 ]; do echo \"line $i\" >&2; i=$((i+1)); done; exit 1"));

            Assert.False(dataflow.Execute());
            var lines = dataflow.Last20Errors.Split('\n');
            Assert.StartsWith("[ ^^^  5 log lines precede the following log lines", lines[0]);
            Assert.Equal(Enumerable.Range(6, 20).Select(i => "line " + i), lines.Skip(1).Take(20));
            // After a failed run, LastError holds the same text.
            Assert.Equal(dataflow.Last20Errors, dataflow.LastError);
        }

        [Fact]
        public void PipeOutputResolvesTheFileInOrder()
        {
            var package = TestPackage.Copy();
            // A second file in the same folder, so each assertion shows which file name was
            // chosen.
            File.WriteAllText(Path.Combine(package, "external", "test", "other.qvx"), "other");
            var test = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(package, "external", "test", "regions.qvx")));

            // The configuration's folder and file name; a parameter gives way to the configuration.
            Assert.Equal(test, Output(TestPackage.Dataflow(package, "Configuration=SalesDemo.0.Targets.xml[Test]")));
            Assert.Equal(test, Output(TestPackage.Dataflow(package, "Configuration=SalesDemo.0.Targets.xml[Test];Parameter=RegionsFile=other.qvx")));
            // Without a configuration the parameters give both.
            Assert.Equal("other", Output(TestPackage.Dataflow(package, "Parameter=OutDir=test;Parameter=RegionsFile=other.qvx")));
            // A folder that does not exist makes PipeOutput return false, which Output turns into
            // null.
            Assert.Null(Output(TestPackage.Dataflow(package, "Parameter=OutDir=nowhere")));

            // The operator properties of the substitution file come last.
            var substitution = Path.Combine(package, TestPackage.Flow, TestPackage.Flow + ".rpx-sub.xml");
            // Setting a value for the operator property in the substitution file makes the run
            // below send "other" even though the Test configuration still names regions.qvx.
            File.WriteAllText(substitution, File.ReadAllText(substitution).Replace("<defaultValue>regions.qvx</defaultValue><value />", "<defaultValue>regions.qvx</defaultValue><value>other.qvx</value>"));
            var dataflow = TestPackage.Dataflow(package, "Configuration=SalesDemo.0.Targets.xml[Test]");
            Assert.True(dataflow.Execute());
            Assert.Equal("other", Output(dataflow));
        }

        [Fact]
        public void RuleCodeGivesTheColumns()
        {
            // Each column is an "[n] = { ... }" block of [[=[Key]=]] = [=[Value]=] pairs, read
            // whether the pairs sit on separate lines or all on one.
            var columns = new QvOperator
            {
                RuleCode = "[1] = {\n [[=[FieldName]=]] = [=[Id]=],\n [[=[Type]=]] = [=[QVX_SIGNED_INTEGER]=],\n [[=[Extent]=]] = [=[QVX_FIX]=],\n" +
                           " [[=[NullRepresentation]=]] = [=[QVX_NULL_FLAG_SUPPRESS_DATA]=],\n [[=[BigEndian]=]] = [=[True]=],\n [[=[CodePage]=]] = [=[1252]=],\n [[=[ByteWidth]=]] = [=[8]=]\n},\n" +
                           "[2] = {\n [[=[FieldName]=]] = [=[Name]=],\n [[=[Type]=]] = [=[QVX_TEXT]=],\n [[=[Extent]=]] = [=[QVX_COUNTED]=],\n" +
                           " [[=[NullRepresentation]=]] = [=[QVX_NULL_NEVER]=],\n [[=[BigEndian]=]] = [=[false]=],\n [[=[CodePage]=]] = [=[65001]=],\n [[=[ByteWidth]=]] = [=[4]=]\n},\n" +
                           // Several pairs on one line.
                           "[3] = {[[=[FieldName]=]] = [=[Total]=], [[=[Type]=]] = [=[QVX_IEEE_REAL]=], [[=[Extent]=]] = [=[QVX_FIX]=], [[=[NullRepresentation]=]] = [=[QVX_NULL_NEVER]=]," +
                           " [[=[BigEndian]=]] = [=[false]=], [[=[CodePage]=]] = [=[1252]=], [[=[ByteWidth]=]] = [=[8]=]}"
            }.GetColumns().ToList();

            Assert.Equal(new[] { "Id", "Name", "Total" }, columns.Select(c => c.FieldName));
            // Type, extent and null representation map to the QVX enums; BigEndian accepts "True"
            // and "false", and ByteWidth and CodePage stay strings.
            Assert.Equal(QvQVXConnector.QvxFieldType.QVX_IEEE_REAL, columns[2].Type);
            Assert.Equal(QvQVXConnector.QvxFieldType.QVX_SIGNED_INTEGER, columns[0].Type);
            Assert.Equal(QvQVXConnector.QvxFieldExtent.QVX_FIX, columns[0].Extent);
            Assert.Equal(QvQVXConnector.QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, columns[0].NullRepresentation);
            Assert.True(columns[0].BigEndian);
            Assert.Equal("8", columns[0].ByteWidth);
            Assert.False(columns[1].BigEndian);
            Assert.Equal("65001", columns[1].CodePage);
        }

        [Fact]
        public void FileChangesAreReportedOnce()
        {
            var package = TestPackage.Copy();
            var flow = Path.Combine(package, TestPackage.Flow);
            int dataflowChanges = 0, operatorChanges = 0;
            var dataflow = new QvxDataflow(package, flow);
            dataflow.OnDataflowChanged += (s, e) => Interlocked.Increment(ref dataflowChanges);
            dataflow.OnOperatorChanged += (s, e) => Interlocked.Increment(ref operatorChanges);
            // The test package's flow has two write operators.
            Assert.Equal(2, dataflow.WriteOperators.Count);

            // Each change of the .rpx reloads the operators and watches their files anew.
            for (var i = 1; i <= 2; i++)
            {
                // Appending a space changes the file; Settle waits for the count to reach i before
                // the next change.
                File.AppendAllText(Path.Combine(flow, TestPackage.Flow + ".rpx"), " ");
                Settle(() => dataflowChanges >= i);
            }
            File.AppendAllText(Path.Combine(flow, "Load.WriteSales.opx"), " ");
            Settle(() => operatorChanges >= 1);
            // Exactly two and one: extra file-system events for a single write would raise these
            // counts during Settle's extra second.
            Assert.Equal(2, dataflowChanges);
            Assert.Equal(1, operatorChanges);
        }

        /// <summary>Waits up to ten seconds for the condition, then a second more for late events.</summary>
        private static void Settle(Func<bool> condition)
        {
            // Polls every 100 ms, at most 100 times, stopping early once the condition holds.
            for (var waited = 0; !condition() && waited < 10000; waited += 100)
            {
                Thread.Sleep(100);
            }
            // The extra second gives duplicate events time to arrive, so the callers' exact counts
            // can catch them.
            Thread.Sleep(1000);
        }

        private static string Output(QvxDataflow dataflow)
        {
            var output = new MemoryStream();
            // PipeOutput writes the operator's output file into the stream and returns false when
            // it finds no file.
            return dataflow.PipeOutput("Report.WriteRegions", output) ? Encoding.UTF8.GetString(output.ToArray()) : null;
        }

        /// <summary>A copy of stubs/engine whose etask runs the given shell code.</summary>
        private static string EngineWithEtask(string code)
        {
            var engine = TestPackage.Copy("engine");
            // The new etask.exe is a shebang shell script, so running it runs the given code with
            // the arguments the dataflow passes.
            File.WriteAllText(Path.Combine(engine, "bin", "etask.exe"), "#!/bin/sh\n" + code + "\n");
            return engine;
        }
    }
}
