// Stand-in for QlikView, the host that starts a QVX custom connector. It plays QlikView's part
// and no more: command pipe, CONNECT, one EXECUTE per query (each on a new data pipe), TERMINATE,
// and it prints each reply and each table received, using the connector's own protocol classes.
// Usage: QlikViewHost <connector exe> <connection string> [query[|extra parameters]]...
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using QvQVXConnector;

namespace QlikViewHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: QlikViewHost <connector exe> <connection string> [query[|extra parameters]]...");
                return 2;
            }

            var pipeName = "QlikViewHost-" + Guid.NewGuid().ToString("N");
            using (var commandPipe = new CommandPipe(pipeName))
            {
                // Mono starts a managed exe itself, but only from a full path.
                var connector = Process.Start(new ProcessStartInfo(Path.GetFullPath(args[0]), pipeName) { UseShellExecute = false });
                connector.EnableRaisingEvents = true;
                var connected = false;
                connector.Exited += (s, e) =>
                {
                    if (!connected)
                    {
                        Console.WriteLine("The connector exited before connecting, exit code {0}", connector.ExitCode);
                        Environment.Exit(1);
                    }
                };
                commandPipe.WaitForConnection();
                connected = true;

                Request(commandPipe, "CONNECT", new QvxRequest
                {
                    Command = QvxCommand.QVX_CONNECT,
                    Parameters = new[] { args[1] },
                    Options = new QvxConnectOptions()
                });

                for (var i = 2; i < args.Length; i++)
                {
                    Execute(commandPipe, args[i], pipeName + "-data" + i);
                }

                Request(commandPipe, "TERMINATE", new QvxRequest { Command = QvxCommand.QVX_TERMINATE });
                connector.WaitForExit();
                Console.WriteLine("Connector exit code: {0}", connector.ExitCode);
                return 0;
            }
        }

        private static QvxReply Request(CommandPipe commandPipe, string title, QvxRequest request)
        {
            commandPipe.SendPacket(request);
            var reply = QvxReply.Parse(commandPipe.ReadPacket());
            Console.WriteLine("{0}: {1}{2}", title, reply.Result,
                string.IsNullOrEmpty(reply.ErrorMessage) ? "" : " - " + reply.ErrorMessage);
            return reply;
        }

        /// <summary>"QUERY|EXTRA" sends the parameters QUERY, data pipe name, EXTRA.</summary>
        private static void Execute(CommandPipe commandPipe, string query, string dataPipeName)
        {
            var parts = query.Split(new[] { '|' }, 2);
            using (var dataPipe = new DataPipe(dataPipeName))
            {
                var reply = Request(commandPipe, "EXECUTE " + query, new QvxRequest
                {
                    Command = QvxCommand.QVX_EXECUTE,
                    Parameters = new[] { parts[0], dataPipeName }.Concat(parts.Skip(1)).ToArray()
                });
                if (reply.Result == QvxResult.QVX_OK)
                {
                    dataPipe.WaitForConnection();
                    PrintTable(dataPipe.GetStream());
                }
            }
        }

        /// <summary>
        /// A table as Connection writes it: the header XML up to a zero byte, then records, each a
        /// 0x1E byte and one counted UTF-8 text per field (4-byte little-endian length), then 0x1C.
        /// </summary>
        private static void PrintTable(Stream stream)
        {
            var headerBytes = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) > 0)
            {
                headerBytes.WriteByte((byte)b);
            }
            if (headerBytes.Length == 0)
            {
                // Connection replies QVX_OK before it looks for a SELECT's file; none gives no data.
                Console.WriteLine("  no table: the data pipe closed before a header");
                return;
            }
            headerBytes.Position = 0;
            var header = QvxTableHeader.Parse(XmlReader.Create(headerBytes));
            var fields = header.Fields ?? new QvxTableHeaderQvxFieldHeader[0];
            Console.WriteLine("  table: {0}", header.TableName);
            Console.WriteLine("  fields: {0}", string.Join(" | ", fields.Select(f => f.FieldName)));

            var reader = new BinaryReader(stream, Encoding.UTF8);
            var records = 0;
            while ((b = stream.ReadByte()) == 0x1E)
            {
                var values = fields.Select(f => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()))).ToArray();
                Console.WriteLine("  record: {0}", string.Join(" | ", values));
                records++;
            }
            Console.WriteLine("  {0} record(s), {1}", records,
                b == 0x1C ? "end of table" : b < 0 ? "end of stream" : "unexpected byte " + b);
        }
    }
}
