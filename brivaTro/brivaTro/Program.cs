/*
 * Runs a QVX connector as a loop of one reply per request on a command pipe, whose name is the
 * last command-line argument; with no arguments it prints usage and exits with code 1 before any
 * logging is set up. log4net is configured first, and each packet is parsed and dispatched on its
 * command. The one Connection lives in a local of Main: CONNECT replaces it through a ref
 * parameter, EXECUTE uses it, and DISCONNECT disposes and clears it. EXECUTE is the only command
 * whose reply is sent from a helper, and only through the Connection's callback or a caught reply
 * exception.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using QvQVXConnector;

namespace brivaTro
{
    /// <summary>
    /// The connector's start. QlikView starts it with the name of a command pipe that it has
    /// created; each request on that pipe gets one reply, until QlikView says to terminate.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Used for the per-request debug line and for failures found after an EXECUTE reply was
        /// already sent.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Program));

        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: brivaTro <command pipe name>");
                Environment.ExitCode = 1;
                return;
            }

            ConfigureLogging();
            Connection connection = null;
            // The using block disposes the pipe when Main returns after TERMINATE, or when an
            // exception escapes the loop.
            using (var commandPipe = CommandPipe.Connect(args[args.Length - 1]))
            {
                while (true)
                {
                    var request = QvxRequest.Parse(commandPipe.ReadPacket());
                    Logger.DebugFormat("Received {0}", request.Command);
                    switch (request.Command)
                    {
                        case QvxCommand.QVX_CONNECT:
                            // If the Connection constructor throws, the assignment never happens,
                            // so a connection from an earlier CONNECT stays in place.
                            commandPipe.SendPacket(Connect(request, ref connection));
                            break;
                        case QvxCommand.QVX_EXECUTE:
                            Execute(commandPipe, connection, request.Parameters);
                            break;
                        case QvxCommand.QVX_DISCONNECT:
                            // DISCONNECT is answered with QVX_OK even when nothing is connected.
                            if (connection != null)
                            {
                                connection.Dispose();
                                connection = null;
                            }
                            commandPipe.SendPacket(new QvxReply { Result = QvxResult.QVX_OK });
                            break;
                        case QvxCommand.QVX_TERMINATE:
                            commandPipe.SendPacket(new QvxReply { Result = QvxResult.QVX_OK });
                            return;
                        default:
                            // Any other command, such as QVX_EDIT_CONNECT, gets
                            // QVX_UNSUPPORTED_COMMAND and the loop goes on waiting.
                            commandPipe.SendPacket(new QvxReply { Result = QvxResult.QVX_UNSUPPORTED_COMMAND });
                            break;
                    }
                }
            }
        }

        private static QvxReply Connect(QvxRequest request, ref Connection connection)
        {
            try
            {
                // The first parameter is the connection string; the host's connect options are
                // passed along unchanged.
                connection = new Connection(request.Parameters[0], request.Options);
                return new QvxReply { Result = QvxResult.QVX_OK };
            }
            catch (PleaseSendQvxReplyException e)
            {
                return e.QvxReply;
            }
            catch (Exception e)
            {
                // Any other failure, including a connection string the parser refuses, becomes
                // QVX_CONNECT_ERROR carrying the exception's message.
                return new QvxReply { Result = QvxResult.QVX_CONNECT_ERROR, ErrorMessage = e.Message };
            }
        }

        private static void Execute(CommandPipe commandPipe, Connection connection, string[] parameters)
        {
            // This check runs before the parameters are read, so an EXECUTE before CONNECT or
            // after DISCONNECT is refused whatever it carries.
            if (connection == null)
            {
                commandPipe.SendPacket(new QvxReply { Result = QvxResult.QVX_CONNECT_ERROR, ErrorMessage = "Not connected." });
                return;
            }

            // Set by the callback so that a failure after the reply does not put a second reply on
            // the command pipe, which would leave the host reading one reply too many.
            var replied = false;
            try
            {
                // Parameters are the query, the data pipe name and an optional third value; the
                // callback's third argument is ignored.
                connection.Execute(parameters[0], parameters[1], parameters.Length > 2 ? parameters[2] : null,
                    (result, errorMessage, unused) =>
                    {
                        commandPipe.SendPacket(new QvxReply { Result = result, ErrorMessage = errorMessage });
                        replied = true;
                    });
            }
            catch (PleaseSendQvxReplyException e)
            {
                if (replied)
                {
                    Logger.Error("Execute failed after its reply was sent: " + e.Message);
                }
                else
                {
                    commandPipe.SendPacket(e.QvxReply);
                }
            }
        }

        /// <summary>
        /// The full log of the connector goes to the user's application data folder.
        /// </summary>
        private static void ConfigureLogging()
        {
            // Writes date, thread, padded level, logger name and message on each line.
            var layout = new PatternLayout("%d [%2%t] %-5p [%-10c] %m%n");
            layout.ActivateOptions();
            // MinimalLock opens the file only around each write, and AppendToFile keeps the lines
            // of earlier runs.
            var appender = new FileAppender
            {
                File = Path.Combine(Renrebex.Deployment.Utils.GetUserAppDataPath(), "brivaTro.log"),
                AppendToFile = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            // The appender, like the layout, takes its properties only after ActivateOptions.
            appender.ActivateOptions();
            // Attaches the appender to the repository of this assembly.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly), appender);
        }
    }
}
