using System;
using System.IO;
using Xunit;

// The connector's log and execution history are files shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace brivaTro.Tests
{
    /// <summary>
    /// Copies of stubs/package and stubs/engine in a temporary folder, so that runs and edits leave
    /// the samples as they are.
    /// </summary>
    internal static class TestPackage
    {
        public const string Flow = "SalesDemo...0...LoadSales";

        /// <summary>Shell code that writes 200 KB to standard error, more than a pipe holds.</summary>
        public const string FloodStandardError = "i=0; while [ $i -lt 1000 ]; do printf '%0200d\\n' 0 >&2; i=$((i+1)); done\n";

        public static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);

        public static string Copy(string stub = "package")
        {
            var target = Path.Combine(Path.GetTempPath(), "brivaTro-tests", Guid.NewGuid().ToString("N"));
            CopyDirectory(Path.Combine(Stubs, stub), target);
            return target;
        }

        public static string ConnectionString(string package, string extra = "", string engine = null)
        {
            return string.Format("PackagePath={0};ProjectName=SalesDemo;ProjectVersion=0;DataflowName=LoadSales;EnginePath={1};UseParameterization=true;{2}",
                                 package, engine ?? Path.Combine(Stubs, "engine"), extra);
        }

        public static QvxDataflow Dataflow(string package, string extra = "", string engine = null)
        {
            return new QvxDataflow(Connection.ParseConnectionString(ConnectionString(package, extra, engine)));
        }

        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            foreach (var directory in Directory.GetDirectories(source))
            {
                CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
        }

        private static string FindStubs(string directory)
        {
            var stubs = Path.Combine(directory, "stubs");
            return Directory.Exists(stubs) ? stubs : FindStubs(Path.GetDirectoryName(directory.TrimEnd('/')));
        }
    }
}
