/*
 * Checks the connection-string parser and the option checks that Dataflow makes on its result. The
 * parser trims keys and plain values, matches keys without regard to case, and gathers the
 * repeatable keys ParamValue, EnvValue, Configuration and Parameter into string dictionaries.
 * Dataflow then demands its required options one at a time, in a fixed order, before it looks at
 * the package path.
 */
using System;
using System.Collections.Generic;
using Renrebex.Deployment;
using Xunit;

namespace brivaTro.Tests
{
    public class ConnectionStringTests
    {
        [Fact]
        public void NestedKeysCollectIntoDictionaries()
        {
            // The spaces around "PackagePath = /p" are trimmed and the empty segment at ";;" is
            // skipped, but the inner value of "b= x" keeps its leading space.
            var parsed = Connection.ParseConnectionString(
                " PackagePath = /p ; ParamValue=a=1;ParamValue=b= x ;EnvValue=HOME=/h;Configuration=c.d.e.xml[vs];Parameter=plain;;");
            Assert.Equal("/p", parsed["packagepath"]);
            var paramValues = (Dictionary<string, string>)parsed["ParamValue"];
            Assert.Equal("1", paramValues["a"]);
            Assert.Equal(" x", paramValues["b"]);
            Assert.Equal("/h", ((Dictionary<string, string>)parsed["EnvValue"])["HOME"]);
            // A nested key given with no inner '=' is stored under "1", as are Configuration and
            // Parameter here.
            Assert.Equal("c.d.e.xml[vs]", ((Dictionary<string, string>)parsed["Configuration"])["1"]);
            Assert.Equal("plain", ((Dictionary<string, string>)parsed["Parameter"])["1"]);
        }

        /// <summary>
        /// Repeated keys are refused without regard to case, for top-level keys and for nested keys
        /// alike, and a segment with no '=' at all is refused.
        /// </summary>
        [Theory]
        [InlineData("ProjectName=a;projectname=b", "Parameter \"projectname\" specified more than once.")]
        [InlineData("Parameter=x=1;Parameter=X=2", "Value for Parameter variable \"X\" set more than once.")]
        [InlineData("PackagePath=/p;oops", "Parameter \"oops\" has no value, or misplaced semicolon.")]
        public void MalformedStringsAreRefused(string connectionString, string message)
        {
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => Connection.ParseConnectionString(connectionString)).Message);
        }

        /// <summary>
        /// Each row supplies the options that the row above it missed, so a row fails only on the
        /// next check in order; Config and ValueSet must come together, and the package path is
        /// checked only after all the rest.
        /// </summary>
        [Theory]
        [InlineData("ProjectName=p", "Missing PackagePath.")]
        [InlineData("PackagePath=/p", "Missing ProjectName.")]
        [InlineData("PackagePath=/p;ProjectName=p", "Missing ProjectVersion.")]
        [InlineData("PackagePath=/p;ProjectName=p;ProjectVersion=1", "Missing Dataflow.")]
        [InlineData("PackagePath=/p;ProjectName=p;ProjectVersion=1;DataflowName=d", "Missing UseParameterization.")]
        [InlineData("PackagePath=/p;ProjectName=p;ProjectVersion=1;DataflowName=d;UseParameterization=true;Config=/c", "Config file option specified without ValueSet specification")]
        [InlineData("PackagePath=/p;ProjectName=p;ProjectVersion=1;DataflowName=d;UseParameterization=true;ValueSet=v", "ValueSet option specified without Config file specification")]
        [InlineData("PackagePath=/nowhere;ProjectName=p;ProjectVersion=1;DataflowName=d;UseParameterization=true", "Invalid PackagePath: /nowhere")]
        public void DataflowOptionsAreChecked(string connectionString, string message)
        {
            var e = Assert.Throws<ApplicationException>(() => new Dataflow(Connection.ParseConnectionString(connectionString)));
            Assert.Equal(message, e.Message);
        }
    }
}
