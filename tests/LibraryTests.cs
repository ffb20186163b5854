using System;
using System.Linq;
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
            var text = "[1] = { [[=[FieldName]=]] = [=[Région]=] }";
            var encrypted = EncryptionUtil.EncryptData(text, options);
            Assert.NotEqual(text, encrypted);
            Assert.Equal(text, EncryptionUtil.DecryptData(encrypted, options));
        }

        [Fact]
        public void PackagePathsAreKeptInUserSettings()
        {
            string a = "/a/" + Guid.NewGuid(), b = "/b/" + Guid.NewGuid();
            PackagePathUtils.AddPackagePath(a);
            PackagePathUtils.AddPackagePath(b);
            PackagePathUtils.AddPackagePath(a);
            PackagePathUtils.SetPackagePaths(new[] { b, a });
            PackagePathUtils.RemovePackagePath(b);
            for (var i = 0; i < 12; i++)
            {
                PackagePathUtils.AddRecentPackagePath("/recent/" + i);
            }
            PackagePathUtils.AddRecentPackagePath("/recent/5");

            var reloaded = new Settings();
            Assert.Equal(new[] { a }, reloaded.PackageList.Cast<string>());
            Assert.Equal(new[] { "/recent/5", "/recent/11", "/recent/10", "/recent/9", "/recent/8", "/recent/7", "/recent/6", "/recent/4", "/recent/3", "/recent/2" },
                         reloaded.RecentPackageList.Cast<string>());
            Assert.True(PackagePathUtils.ContainsRecentPackagePath("/recent/2"));
            Assert.False(PackagePathUtils.ContainsPackagePath(b));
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
            var model = new ExecutionHistoryWindowViewModel(new[] { entry, new DataflowExecution() });
            DataflowExecution deleted = null;
            model.OnRecordDelete += e => deleted = e;
            model.Delete.Execute(entry);
            Assert.Same(entry, deleted);
            Assert.DoesNotContain(entry, model.Executions);
        }
    }
}
