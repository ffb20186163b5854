/*
 * Checks the deployment library against temporary copies of the stub package. The areas covered
 * are encryption round trips, package and recent path lists persisted in user settings, the
 * package folder and history dialog view models, the execution history log, package scanning,
 * configuration value sets, and parameter substitution. Settings and history live in files shared
 * by all tests, and tests run one at a time. Assertions therefore read them back through fresh
 * Settings or logger instances rather than the objects that wrote them. Unique GUID names keep
 * each test's entries apart from older ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renrebex.Deployment;
using Renrebex.Deployment.ExecutionHistory;
using Renrebex.Deployment.Properties;
using Xunit;

namespace brivaTro.Tests
{
    public class LibraryTests
    {
        [Theory]
        [InlineData(EncryptionUtil.CryptTechnique.eCryptTech_Legacy)]
        [InlineData(EncryptionUtil.CryptTechnique.eCryptTech_T1)]
        [InlineData(EncryptionUtil.CryptTechnique.eCryptTech_T2)]
        public void EncryptionRoundTrips(EncryptionUtil.CryptTechnique technique)
        {
            var options = new EncryptionUtil.CryptOptions { technique = technique };
            // The text mixes square brackets, equals-delimited long strings and a non-ASCII
            // character, all of which every technique must return unchanged.
            var text = "[1] = { [[=[FieldName]=]] = [=[Région]=] }";
            var encrypted = EncryptionUtil.EncryptData(text, options);
            // Checking inequality first stops a technique that returns its input as is from
            // passing on the round trip alone.
            Assert.NotEqual(text, encrypted);
            Assert.Equal(text, EncryptionUtil.DecryptData(encrypted, options));
        }

        [Fact]
        public void PackagePathsAreKeptInUserSettings()
        {
            // GUID suffixes keep these paths distinct from anything earlier runs left in the
            // shared settings, which this test never clears.
            string a = "/a/" + Guid.NewGuid(), b = "/b/" + Guid.NewGuid();
            PackagePathUtils.AddPackagePath(a);
            PackagePathUtils.AddPackagePath(b);
            PackagePathUtils.AddPackagePath(a);
            // SetPackagePaths replaces the list with b then a, and removing b leaves only a, as
            // asserted below.
            PackagePathUtils.SetPackagePaths(new[] { b, a });
            PackagePathUtils.RemovePackagePath(b);
            // Twelve recent paths go in, but the expected list holds ten, so the two oldest,
            // /recent/0 and /recent/1, are dropped.
            for (var i = 0; i < 12; i++)
            {
                PackagePathUtils.AddRecentPackagePath("/recent/" + i);
            }
            // Re-adding /recent/5 moves it to the front instead of duplicating it, so the list
            // stays at ten: 5, 11, 10, 9, 8, 7, 6, 4, 3, 2.
            PackagePathUtils.AddRecentPackagePath("/recent/5");

            // A new Settings instance reads the persisted values, so the assertions check stored
            // state rather than the helpers' memory.
            var reloaded = new Settings();
            Assert.Equal(new[] { a }, reloaded.PackageList.Cast<string>());
            Assert.Equal(new[] { "/recent/5", "/recent/11", "/recent/10", "/recent/9", "/recent/8", "/recent/7", "/recent/6", "/recent/4", "/recent/3", "/recent/2" },
                         reloaded.RecentPackageList.Cast<string>());
            Assert.True(PackagePathUtils.ContainsRecentPackagePath("/recent/2"));
            Assert.False(PackagePathUtils.ContainsPackagePath(b));
        }

        [Fact]
        public void PackageFolderDialogOrdersRemovesAndAcceptsDataflows()
        {
            var package = TestPackage.Copy();
            // First is the folder holding the package copy, and second is a new empty temp folder.
            string first = Path.GetDirectoryName(package), second = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            PackagePathUtils.SetPackagePaths(new[] { first, second });
            bool? accepted = null;
            // The callback records the dialog result so the test can see what Accept reports.
            var model = new DeploymentDataflowSelectionDialogViewModel(ApplicationMode.Standalone, result => accepted = result);
            Assert.Equal(new[] { first, second }, model.PackagesDirectoryCollection.Select(d => d.DirectoryPath));

            // Moving the second folder up is expected to swap the order in the persisted settings
            // straight away.
            model.SelectedItem = model.PackagesDirectoryCollection[1];
            model.MoveUp.Execute(null);
            Assert.Equal(new[] { second, first }, new Settings().PackageList.Cast<string>());
            // The selection still points at second, now at index 0, so RemovePath drops it and
            // leaves first.
            model.RemovePath.Execute(null);
            Assert.Equal(new[] { first }, model.PackagesDirectoryCollection.Select(d => d.DirectoryPath));
            Assert.Equal(new[] { first }, new Settings().PackageList.Cast<string>());

            // Accept is tested with a dataflow selected, not a folder.
            var dataflow = model.PackagesDirectoryCollection[0].DeploymentPackages.Single(p => p.PackagePath == package).Dataflows.Single();
            model.SelectedItem = dataflow;
            Assert.True(model.Accept.CanExecute(null));
            model.Accept.Execute(null);
            Assert.True(accepted);
            // The same selection in QvxConnector mode is expected to leave Accept disabled.
            Assert.False(new DeploymentDataflowSelectionDialogViewModel(ApplicationMode.QvxConnector, result => { }) { SelectedItem = dataflow }.Accept.CanExecute(null));
        }

        [Fact]
        public void ExecutionHistoryIsSavedLoadedAndUpdated()
        {
            var name = "flow-" + Guid.NewGuid();
            var logger = new DataflowExecutionLogger();
            Assert.True(logger.Load());
            logger.Add(name, "/pkg", "proj", "1", false, false);
            Assert.True(logger.Save());

            var again = new DataflowExecutionLogger();
            Assert.True(again.Load());
            // Version 1 is added again with both flags true, and the count of two at the end shows
            // it updated the earlier entry instead of adding a third.
            again.Add(name, "/pkg", "proj", "1", true, true);
            again.Add(name, "/pkg", "proj", "2", true, false);
            again.Save();

            var loaded = new DataflowExecutionLogger();
            loaded.Load();
            var entries = loaded.DataflowExecutions.Where(e => e.DataflowName == name).ToList();
            Assert.Equal(2, entries.Count);
            Assert.True(entries.Single(e => e.ProjectVersion == "1").Success);
            Assert.True(entries.Single(e => e.ProjectVersion == "1").ParameterizationUsed);
        }

        [Fact]
        public void HistoryWindowDeleteHandsTheEntryOn()
        {
            var entry = new DataflowExecution { DataflowName = "x" };
            // A second execution is present so the delete must remove the right one.
            var model = new ExecutionHistoryWindowViewModel(new[] { entry, new DataflowExecution() });
            DataflowExecution deleted = null;
            // Delete is expected to raise OnRecordDelete with the entry and also drop it from
            // Executions.
            model.OnRecordDelete += e => deleted = e;
            model.Delete.Execute(entry);
            Assert.Same(entry, deleted);
            Assert.DoesNotContain(entry, model.Executions);
        }
    
        [Fact]
        public void PackagesDirectoryListsPackagesAndTheirDataflows()
        {
            // Copy puts every package under one shared brivaTro-tests folder, so this parent also
            // holds the copy made on the next line and any copies from earlier tests.
            var folder = Path.GetDirectoryName(TestPackage.Copy());
            var package = TestPackage.Copy();
            // An empty subfolder checks that folders without package content are not listed.
            Directory.CreateDirectory(Path.Combine(folder, "not-a-package"));
            var packages = new PackagesDirectory(folder).DeploymentPackages;
            var deployment = packages.Single(p => p.PackagePath == package);
            Assert.DoesNotContain(packages, p => p.Name == "not-a-package");
            Assert.Equal(new[] { "LoadSales" }, deployment.Dataflows.Select(d => d.DataflowName));

            // Dataflow folders join project, version and dataflow name with three dots, so this
            // copy of the .rpx adds a dataflow named Other.
            var second = Path.Combine(package, "SalesDemo...0...Other");
            Directory.CreateDirectory(second);
            File.Copy(Path.Combine(package, TestPackage.Flow, TestPackage.Flow + ".rpx"), Path.Combine(second, "SalesDemo...0...Other.rpx"));
            deployment.Refresh();
            // Refresh is expected to pick up the new folder, and the names are sorted because the
            // listing order is not asserted.
            Assert.Equal(new[] { "LoadSales", "Other" }, deployment.Dataflows.Select(d => d.DataflowName).OrderBy(n => n));
        }

        [Fact]
        public void ConfigurationsSelectValueSets()
        {
            var configurations = Utils.LoadConfigurations(new DirectoryInfo(Path.Combine(TestPackage.Stubs, "package", "configurations")));
            Assert.Equal(new[] { "Test", "Prod" }, configurations.Single().Configuration.ValueSetNames);
            // A missing folder is expected to give an empty result rather than throw.
            Assert.Empty(Utils.LoadConfigurations(new DirectoryInfo("/nowhere")));

            var selection = new SelectedConfigurationInfo("SalesDemo.0.Targets.xml[Prod]");
            Assert.Equal(" --configuration SalesDemo.0.Targets.xml[Prod]", selection.GetETaskParameterString());
            Assert.True(new SelectedConfigurationInfo("Targets.xml[Prod]").IsEmpty());

            configurations.SetConfigurationSelections(selection);
            // Selecting the Prod value set is expected to make OutDir read "prod" from the stub
            // configuration.
            Assert.Equal("prod", configurations.SelectedValueSetProperties["OutDir"].Value);
            Assert.Equal("Configuration=SalesDemo.0.Targets.xml[Prod];", configurations.GetConfigurationSelectionString().GetConnectorParameterString());
        }

        [Fact]
        public void ParameterizationIsWrittenToTheSubstitutionFile()
        {
            var package = TestPackage.Copy();
            // eflowsubst overflows its standard error pipe.
            var engine = TestPackage.Copy("engine");
            // A shebang and the flood loop are put before the stub's own contents, so the flood
            // runs first.
            var eflowsubst = Path.Combine(engine, "bin", "eflowsubst.exe");
            File.WriteAllText(eflowsubst, "#!/bin/sh\n" + TestPackage.FloodStandardError + File.ReadAllText(eflowsubst));
            // The connection string selects the Test value set, which the view model is expected
            // to preselect.
            var dataflow = new Dataflow(Connection.ParseConnectionString(TestPackage.ConnectionString(package, "Configuration=SalesDemo.0.Targets.xml[Test]", engine)));
            bool? accepted = null;
            var model = new ConfigureDataflowDialogViewModel(dataflow, result => accepted = result);
            Assert.True(model.Configurations.Single().IsSelected);
            var operators = model.Dataflows.SelectMany(d => d.Steps).SelectMany(s => s.Operators).ToList();
            Assert.Equal(new[] { "ReadSales", "WriteSales", "WriteRegions" }, operators.Select(o => o.Name));

            // Changing WriteCustom.appName on WriteSales is the edit that must reach the
            // substitution file.
            operators.Single(o => o.Name == "WriteSales").ParameterizableProperties.Single(p => p.Name == "WriteCustom.appName").Value = "Changed";
            model.Accept.Execute(null);
            Assert.True(accepted);
            // A 30000 ms timeout makes a hung update fail the test instead of stalling the run.
            Assert.True(Task.Run(() => dataflow.UpdateParameterization(model.Configurations.GetConfigurationSelectionString())).Wait(30000));

            // The substitution file sits beside the dataflow's .rpx with the suffix .rpx-sub.xml.
            var substitution = File.ReadAllText(Path.Combine(package, TestPackage.Flow, TestPackage.Flow + ".rpx-sub.xml"));
            Assert.Contains("<value>Changed</value>", substitution);
            Assert.Equal("SalesDemo.0.Targets.xml", dataflow.SelectedConfigurationsParameter.Single().ConfigurationFileName);
        }
    }
}
