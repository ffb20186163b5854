/*
 * Checks the QVX command pipe protocol. A request and a reply each cross a named pipe between a
 * CommandPipe server and a connected client and parse back to equal values. A table header written
 * to a stream parses back from XML, and bad packets make ReadPacket throw. Sends and raw writes
 * run on a separate task while the test thread reads the other end. Each task is waited on after
 * the read so its exceptions surface.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Xml;
using QvQVXConnector;
using Xunit;

namespace brivaTro.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void RequestAndReplyCrossTheCommandPipe()
        {
            // A GUID name keeps this pipe apart from pipes of other tests or runs.
            var name = "qvx-test-" + Guid.NewGuid().ToString("N");
            using (var server = new CommandPipe(name))
            using (var client = CommandPipe.Connect(@"\\.\pipe\" + name))
            {
                var sent = Task.Run(() => server.SendPacket(new QvxRequest
                {
                    Command = QvxCommand.QVX_EXECUTE,
                    Parameters = new[] { "TABLES", "data" },
                    Options = new QvxConnectOptions { Provider = "brivaTro", AllowPrompt = true }
                }));
                var request = QvxRequest.Parse(client.ReadPacket());
                sent.Wait();
                Assert.Equal(QvxCommand.QVX_EXECUTE, request.Command);
                Assert.Equal(new[] { "TABLES", "data" }, request.Parameters);
                Assert.Equal("brivaTro", request.Options.Provider);
                Assert.True(request.Options.AllowPrompt);

                // The reply travels from client to server, so both directions are covered.
                client.SendPacket(new QvxReply { Result = QvxResult.QVX_TABLE_NOT_FOUND, ErrorMessage = "gone" });
                var reply = QvxReply.Parse(server.ReadPacket());
                Assert.Equal(QvxResult.QVX_TABLE_NOT_FOUND, reply.Result);
                Assert.Equal("gone", reply.ErrorMessage);
            }
        }

        [Fact]
        public void TableHeaderParsesBack()
        {
            var stream = new MemoryStream();
            new QvxTableHeader
            {
                TableName = "T",
                Fields = new[] { new QvxTableHeaderQvxFieldHeader { FieldName = "F", Type = QvxFieldType.QVX_TEXT, Extent = QvxFieldExtent.QVX_COUNTED } }
            }.Transmit(stream);
            // Transmit leaves the position at the end of the written data, so it is rewound before
            // parsing.
            stream.Position = 0;
            var header = QvxTableHeader.Parse(XmlReader.Create(stream));
            Assert.Equal("T", header.TableName);
            Assert.Equal(QvxFieldExtent.QVX_COUNTED, header.Fields[0].Extent);
        }

        [Theory]
        [InlineData(new byte[] { 0, 0, 0, 4, (byte)'<', (byte)'a', (byte)'/', 1 }, typeof(MalformedPacketException))]
        [InlineData(new byte[] { 0, 0, 0, 0 }, typeof(InvalidPacketLengthException))]
        public void BadPacketsAreRefused(byte[] packet, Type expected)
        {
            var name = "qvx-test-" + Guid.NewGuid().ToString("N");
            using (var server = new CommandPipe(name))
            using (var client = new NamedPipeClientStream(".", name))
            {
                // A raw client stream writes bytes outside CommandPipe's framing, so invalid
                // packets reach the server as given.
                var writer = Task.Run(() =>
                {
                    client.Connect();
                    client.Write(packet, 0, packet.Length);
                    client.Flush();
                });
                Assert.Throws(expected, () => server.ReadPacket());
                writer.Wait();
            }
        }
    }
}
