/*
 * Serves QVX requests for a dataflow over a named pipe. The constructor parses the connection
 * string into a case-insensitive parameter map, builds a QvxDataflow from it, and reads the
 * optional ExecuteSleep delay and TraceFile log path. Execute opens the pipe the caller names and
 * answers one of three requests. TABLES lists the dataflow's write operators, COLUMNS describes
 * one operator's columns on a background thread, and SELECT * FROM <table> runs the dataflow and
 * streams that operator's output. Failures reach the caller as PleaseSendQvxReplyException
 * carrying a QvxResult code, and the pipe is disposed first.
 */
#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using log4net.Layout;
using QvQVXConnector;

#endregion using

namespace brivaTro
{
    internal class Connection : IDisposable
    {
        /// <summary>
        /// The logger is named after the declaring type, found by reflection, so its entries carry
        /// this class's name.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Written as one byte before every row sent by the TABLES and COLUMNS listings, matching
        /// UsesSeparatorByte in their headers.
        /// </summary>
        private const byte RecordSeparator = 0x1E;
        /// <summary>
        /// The same encoding feeds the CodePage of every header field and the BinaryWriter that
        /// writes the row strings, so declared and actual encodings agree.
        /// </summary>
        private static readonly Encoding StdEncoding = Encoding.UTF8;
        /// <summary>
        /// Written once after the last row, so a listing with no rows is just this one byte.
        /// </summary>
        private const byte FileSeparator = 0x1C;

        /// <summary>
        /// Set only at the end of a constructor that did not throw, and cleared by Dispose.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Delay in seconds, applied at the start of each Execute call; 0 when ExecuteSleep is
        /// absent or not a number.
        /// </summary>
        private readonly int _executePauseDelay;
        /// <summary>
        /// Values are either strings or, for the grouped keys handled by ParseConnectionString,
        /// Dictionary&lt;string, string&gt;.
        /// </summary>
        private readonly IDictionary<string, object> _parameters;
        private readonly QvxConnectOptions _options;
        private readonly QvxDataflow _dataflow;

        public bool AllowPrompt { get { return _options.AllowPrompt; } }

        public QvxDataflow Dataflow { get { return _dataflow; } }
        public bool Connected { get { return _connected; } }
        public IDictionary<string, object> Parameters { get { return _parameters; } }


        /// <summary>
        /// Only resets the Connected flag. Pipes are opened and disposed inside each Execute call,
        /// and the dataflow is not touched here.
        /// </summary>
        public void Dispose()
        {
            _connected = false;
        }

        #region "Constructor"

        public Connection(string connectionString, QvxConnectOptions options)
        {
            try
            {
                // Malformed input makes the parser throw ArgumentException, which none of the
                // catches below handle, so it leaves the constructor unwrapped.
                _parameters = ParseConnectionString(connectionString);
                // Builds one "key = value" line per parameter for the debug log. Grouped
                // parameters are flattened to space-separated "name = value" pairs, and a value of
                // any other type prints as empty.
                var debugConnectionStringParsing =
                    string.Join(
                        "\n",
                        _parameters.Select(kvp => kvp.Key + " = " + (kvp.Value.GetType() == typeof(string) ? (string)kvp.Value : (kvp.Value.GetType() == typeof(Dictionary<string, string>) ? string.Join(" ", ((Dictionary<string, string>)kvp.Value).Select(xvp => xvp.Key + " = " + xvp.Value).ToArray()) : ""))).ToArray());
                Logger.Debug(debugConnectionStringParsing);

                try
                {
                    // Construction errors are logged to the event log and reported as
                    // QVX_CONNECT_ERROR, with the original exception kept as the inner exception.
                    _dataflow = new QvxDataflow(_parameters);
                }
                catch (Exception e)
                {
                    EventLogUtils.LogError(e.Message);
                    throw new PleaseSendQvxReplyException(QvxResult.QVX_CONNECT_ERROR, e);
                }

                object pauseLengthAsObject;
                if (_parameters.TryGetValue("ExecuteSleep", out pauseLengthAsObject))
                {
                    try
                    {
                        // For example, "ExecuteSleep=5" gives 5, and Execute later sleeps 5 * 1000
                        // ms. A value such as "abc" throws FormatException and falls back to 0.
                        _executePauseDelay = Convert.ToInt32((string)pauseLengthAsObject);
                    }
                    catch (FormatException)
                    {
                        _executePauseDelay = 0;
                    }
                }

                object dynamicLogFile;
                if (_parameters.TryGetValue("TraceFile", out dynamicLogFile))
                {
                    // Has an effect only for the first connection in the process that names a
                    // TraceFile; see the check in AddCustomLogFile.
                    AddCustomLogFile((string)dynamicLogFile);
                }
            }
            catch (KeyNotFoundException e)
            {
                // The missing key's name is read from the exception's Data under "key", so the
                // message can suggest the exact "key = value;" pair to add.
                throw new PleaseSendQvxReplyException(QvxResult.QVX_CONNECT_ERROR,
                                                      String.Format("Failed to specify {0}. Try adding \"{0} = my{0};\" to connection string.",
                                                                    e.Data["key"]));
            }
            catch (InvalidOperationException e)
            {
                throw new PleaseSendQvxReplyException(QvxResult.QVX_CONNECT_ERROR, e);
            }
            catch (NotSupportedException e)
            {
                throw new PleaseSendQvxReplyException(QvxResult.QVX_CONNECT_ERROR, e);
            }
            catch (ApplicationException e)
            {
                throw new PleaseSendQvxReplyException(QvxResult.QVX_CONNECT_ERROR, e);
            }

            // Options and the connected flag are stored only after every parameter step has
            // succeeded, so a throwing constructor never yields a connected instance.
            _options = options;
            _connected = true;
        }

        private void AddCustomLogFile(string fileName)
        {
            // The appender is shared by the whole log4net repository, so once an appender named
            // "Custom" exists, later TraceFile values are ignored.
            if (LogManager.GetRepository().GetAppenders().Where(a => a.Name == "Custom").Count() > 0)
            {
                // Custom trace file already added.
                return;
            }

            // Each line shows the date, thread, level, logger name and message.
            var layout =
                new PatternLayout
                    {
                        ConversionPattern = "%d [%2%t] %-5p [%-10c] %m%n"
                    };
            // log4net layouts and appenders must have ActivateOptions called after their
            // properties are set, before they are used.
            layout.ActivateOptions();
            // MinimalLock keeps the file open only while writing. The size rolling mode starts a
            // new file after 100 * 1024 = 102400 bytes.
            var appender =
                new RollingFileAppender
                    {
                        Name = "Custom",
                        AppendToFile = true,
                        LockingModel = new FileAppender.MinimalLock(),
                        RollingStyle =
                            RollingFileAppender.RollingMode.Size,
                        MaxFileSize = 100 * 1024,
                        File = fileName,
                        Layout = layout
                    };
            appender.ActivateOptions();

            // The appender goes on the root logger, so every logger in the connector writes to the
            // trace file as well as its existing targets.
            var logHierarchy = LogManager.GetRepository() as Hierarchy;
            logHierarchy.Root.AddAppender(appender);
            // Marking the hierarchy configured and raising the change event lets loggers pick up
            // the new appender without a full reconfiguration.
            logHierarchy.Configured = true;
            logHierarchy.RaiseConfigurationChanged(EventArgs.Empty);
            Logger.DebugFormat("Custom log file has been added to the logging engine: \"{0}\". Note: a full log file of the connector can be found at \"{1}\"", fileName, Renrebex.Deployment.Utils.GetUserAppDataPath());
        }

        #endregion "Constructor"

        #region "Execution"

        /// <summary>
        /// Answers one request on the named pipe. Metadata requests return as soon as their data is
        /// written or handed off. A SELECT runs the dataflow if needed, reports a status through
        /// pipeSendCallback, and then streams rows. Every failure becomes a
        /// PleaseSendQvxReplyException.
        /// </summary>
        public void Execute(string query, string dataPipeName, string extraParameters, Action<QvxResult, string, string> pipeSendCallback)
        {
            DataPipe dataPipe = null;
            try
            {
                // Open our end of the named pipe.
                dataPipe = DataPipe.Connect(dataPipeName);
                // This stream is used only by the SELECT path; the TABLES and COLUMNS helpers take
                // their own stream from the pipe.
                var pipeStream = dataPipe.GetStream();

                if (_executePauseDelay > 0)
                {
                    // The pipe is already open while this wait runs, so the reader waits on a
                    // connected pipe.
                    Thread.Sleep(_executePauseDelay * 1000);
                }

                #region "Table and column description..."

                // A prefix match is enough, so "tables" or "TABLES anything" both list tables. OK
                // is reported before any bytes are written.
                if (query.StartsWith("TABLES", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (pipeSendCallback != null) pipeSendCallback(QvxResult.QVX_OK, null, null);
                    TransmitTablesList(dataPipe);
                    return;
                }

                if (query.StartsWith("COLUMNS", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (pipeSendCallback != null) pipeSendCallback(QvxResult.QVX_OK, null, null);
                    object tableName;
                    // The extra parameters use the connection-string syntax. If TABLE_NAME is
                    // missing, tableName stays null, no operator matches, and only the header and
                    // closing separator are sent.
                    ParseConnectionString(extraParameters ?? "").TryGetValue("TABLE_NAME", out tableName);
                    // Returns once the header is written; the rows are written on another thread,
                    // which also disposes the pipe. Errors there never reach the catch below.
                    TransmitColumnsList(dataPipe, (string)tableName);
                    return;
                }

                #endregion "Table and column description..."


                #region "Parse SELECT query..."

                // The pattern has no Singleline option, so "." stops at line breaks. Turning the
                // platform newline into a space lets a query split across lines still match.
                query = query.Replace(Environment.NewLine, " ");
                // Columns take everything between SELECT and the last whitespace-preceded FROM,
                // and the table takes the rest of the line. For example, "SELECT * FROM
                // Orders.Out" gives columns "*" and table "Orders.Out". Matching ignores case.
                var re = new Regex(@"\s*SELECT\s+(?<ColumnsSelect>.*)\sFROM\s+(?<TblName>.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                var reMatches = re.Matches(query);

                if (reMatches.Count == 0)
                {
                    throw new PleaseSendQvxReplyException(QvxResult.QVX_SYNTAX_ERROR,
                                                              "SQL Synatax error: Must be in the form: SELECT <clmlist> FROM <tblname>");
                }

                var tblName = reMatches[0].Groups["TblName"].Value;
                var columnsSelect = reMatches[0].Groups["ColumnsSelect"].Value;

                tblName = tblName.Trim();
                columnsSelect = columnsSelect.Trim();

                // The table must equal an operator's FullName exactly, case included; the name is
                // trimmed first.
                var tblOperator = Dataflow.WriteOperators.FirstOrDefault(ob => ob.FullName == tblName) as QvOperator;
                if (tblOperator == null)
                {
                    throw new PleaseSendQvxReplyException(QvxResult.QVX_TABLE_NOT_FOUND,
                                                          string.Format("The table '{0}' could not be found.",
                                                                        tblName));
                }

                // Checked after the table lookup, so an unknown table is reported before an
                // unsupported column list.
                if (columnsSelect != "*")
                {
                    throw new PleaseSendQvxReplyException(QvxResult.QVX_SYNTAX_ERROR,
                                                          "QlikView Renrebex only supports the '*' syntax for SELECT statements");
                }

                #endregion "Parse SELECT query..."


                // The dataflow runs only until it succeeds once. Later SELECTs on the same
                // connection stream from that run without executing it again.
                if (!Dataflow.Succeeded)
                {
                    try
                    {
                        Dataflow.Execute();
                    }
                    catch (PleaseSendQvxReplyException)
                    {
                        // Reply exceptions already carry a result code and pass through unchanged;
                        // any other failure becomes QVX_UNEXPECTED_END_OF_DATA with its message.
                        throw;
                    }
                    catch (Exception e)
                    {
                        throw new PleaseSendQvxReplyException(QvxResult.QVX_UNEXPECTED_END_OF_DATA, e.Message);
                    }
                }

                // Covers an Execute call that returned without throwing but left the dataflow
                // unsuccessful. When recent errors are available, they are added to the message on
                // a new line.
                if (!Dataflow.Succeeded)
                {
                    var recentErrors = "";
                    if (Dataflow.Last20Errors != null)
                    {
                        recentErrors = "\n" + Dataflow.Last20Errors;
                    }
                    throw new PleaseSendQvxReplyException(QvxResult.QVX_UNEXPECTED_END_OF_DATA, "QlikView Renrebex dataflow execution failed." + recentErrors);
                }

                // The status is sent after execution and before any row, so the reader learns
                // whether the table exists before data arrives.
                if (pipeSendCallback != null)
                {
                    if (Dataflow.WriteOperators.Where(o => o.FullName == tblName).Count() == 0)
                    {
                        pipeSendCallback(QvxResult.QVX_TABLE_NOT_FOUND, null, null);
                    }
                    else
                    {
                        pipeSendCallback(QvxResult.QVX_OK, null, null);
                    }
                }

                // PipeOutput returns whether output exists for the table. The stream is flushed,
                // and the pipe closed, before that result is acted on.
                var outputFound = Dataflow.PipeOutput(tblName, pipeStream);
                pipeStream.Flush();

                dataPipe.Dispose();

                if (!outputFound)
                {
                    throw new PleaseSendQvxReplyException(QvxResult.QVX_UNEXPECTED_END_OF_DATA,
                                                            string.Format("QlikView Renrebex execution failed to find output for table {0}.",
                                                                            tblName));
                }
            }
            catch (Exception e)
            {
                // The pipe is closed on every failure, so the reader sees end of data.
                if (dataPipe != null)
                {
                    dataPipe.Dispose();
                }
                // Every failure is written to the event log before being passed on.
                EventLogUtils.LogError(e.Message);
                if (e is PleaseSendQvxReplyException)
                {
                    // DON'T WRAP IN ANOTHER PleaseSendQvxReplyException...
                    throw;
                }
                // Any exception that is not a reply exception is wrapped with QVX_UNKNOWN_ERROR so
                // that callers only ever see reply exceptions.
                throw new PleaseSendQvxReplyException(QvxResult.QVX_UNKNOWN_ERROR, e);
            }
        }

        #endregion "Execution"

        #region "Parse Connection String"

        /// <summary>
        /// Splits "key=value" statements on ';', so a value can never contain a semicolon. Outer
        /// keys ignore case. ParamValue, EnvValue, Configuration, Parameter and EncryptedParameter
        /// collect their values into a nested dictionary instead of one string. Malformed or
        /// repeated entries throw ArgumentException.
        /// </summary>
        public static IDictionary<string, object> ParseConnectionString(string connectionString)
        {
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

            foreach (string statement in connectionString.Split(';'))
            {
                string trimmedStatement = statement.Trim();
                // Empty statements are skipped, so a trailing ';' or ";;" causes no error.
                if (!string.IsNullOrEmpty(trimmedStatement))
                {
                    // Only the first '=' splits key from value, so "A=x=y" gives key "A" and value
                    // "x=y".
                    int x = trimmedStatement.IndexOf('=');
                    string keyname, keyvalue;

                    if (x >= 0)
                    {
                        keyname = trimmedStatement.Substring(0, x).TrimEnd();
                        keyvalue = trimmedStatement.Substring(x + 1).TrimStart();
                    }
                    else
                    {
                        throw new ArgumentException(string.Format("Parameter \"{0}\" has no value, or misplaced semicolon.", trimmedStatement));
                    }

                    // These names are compared exactly, case included, so a differently cased
                    // "parameter" is stored as a plain string value.
                    if (keyname.Equals("ParamValue") || keyname.Equals("EnvValue") || keyname.Equals("Configuration") || keyname.Equals("Parameter") || keyname.Equals("EncryptedParameter"))
                    {
                        int y = keyvalue.IndexOf('=');

                        // A key can only match the names above if it is non-empty, so the outer
                        // '=' found earlier is past position 0 here.
                        if (x > 0)
                        {
                            Dictionary<string, string> nestedResults;
                            object nestedResultsAsObject;
                            if (result.TryGetValue(keyname, out nestedResultsAsObject))
                            {
                                nestedResults = (Dictionary<string, string>)nestedResultsAsObject;
                            }
                            else
                            {
                                nestedResults = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                                result.Add(keyname, nestedResults);
                            }

                            // "Parameter = Region=North" stores "North" under "Region", with the
                            // name trimmed and the value kept as written. Without a second '=',
                            // the name is the entry's 1-based position: "Parameter=a; Parameter=b"
                            // gives "1" = "a" and "2" = "b".
                            string nestedKeyName = y != -1 ? keyvalue.Substring(0, y).Trim() : (nestedResults.Count + 1).ToString(),
                                   nestedKeyValue = y != -1 ? keyvalue.Substring(y + 1) : keyvalue;

                            try
                            {
                                nestedResults.Add(nestedKeyName,
                                                  nestedKeyValue);
                            }
                            catch (ArgumentException e)
                            {
                                // The nested dictionary ignores case, so "Region" and "region" in
                                // the same group count as the same name.
                                throw new ArgumentException(string.Format("Value for {0} variable \"{1}\" set more than once.",
                                                                           keyname, nestedKeyName), e);
                            }
                        }
                        else
                        {
                            throw new ArgumentException(string.Format("{0} setting \"{1}\" is missing a parameter name or equals (=) sign.",
                                                                       keyname, keyvalue));
                        }
                    }
                    else
                    {
                        try
                        {
                            // A repeated plain key, compared without case, is rejected rather than
                            // overwritten.
                            result.Add(keyname, keyvalue);
                        }
                        catch (ArgumentException e)
                        {
                            throw new ArgumentException(string.Format("Parameter \"{0}\" specified more than once.", keyname), e);
                        }
                    }
                }
            }

            return (result);
        }

        #endregion "Parse Connection String"

        #region "Transmit Table, Columns"

        /// <summary>
        /// Sends a two-column table listing every write operator, with its FullName as TABLE_NAME
        /// and the constant "TABLE" as TABLE_TYPE. The pipe is disposed in every case, success or
        /// failure.
        /// </summary>
        private void TransmitTablesList(DataPipe dataPipe)
        {
            try
            {
                var pipeStream = dataPipe.GetStream();

                // Each field is text with a 4-byte count and never null. The field order here must
                // match the order in which each row's values are written below.
                var qvxThead = new QvxTableHeader
                {
                    TableName = "TABLES",
                    MajorVersion = "1",
                    MinorVersion = "0",
                    CreateUtcTime = DateTime.Now.ToUniversalTime(),
                    UsesSeparatorByte = true,
                    UsesSeparatorByteSpecified = true,

                    Fields = new QvxTableHeaderQvxFieldHeader[]
                                 {
                                     new QvxTableHeaderQvxFieldHeader()
                                         {
                                             FieldName = "TABLE_NAME",
                                             Type = QvxFieldType.QVX_TEXT,
                                             Extent = QvxFieldExtent.QVX_COUNTED,
                                             NullRepresentation = QvxNullRepresentation.QVX_NULL_NEVER,
                                             CodePage = StdEncoding.CodePage.ToString(),
                                             ByteWidth = "4"
                                         },
                                     new QvxTableHeaderQvxFieldHeader()
                                         {
                                             FieldName = "TABLE_TYPE",
                                             Type = QvxFieldType.QVX_TEXT,
                                             Extent = QvxFieldExtent.QVX_COUNTED,
                                             NullRepresentation = QvxNullRepresentation.QVX_NULL_NEVER,
                                             CodePage = StdEncoding.CodePage.ToString(),
                                             ByteWidth = "4"
                                         }
                                 }
                };
                qvxThead.Transmit(pipeStream);

                // These three bytes follow the header before the first row; the columns listing
                // sends only the last of them.
                pipeStream.WriteByte(0x0D);
                pipeStream.WriteByte(0x0A);
                pipeStream.WriteByte(0x00);
                pipeStream.Flush();

                // Disposing the writer at the end of this block also disposes the pipe stream
                // under it.
                using (var data = new BinaryWriter(pipeStream, StdEncoding))
                {
                    foreach (var op in Dataflow.WriteOperators.Select(op => op.FullName))
                    {
                        // Each row is the separator byte followed by its two counted strings,
                        // written by HelperMethods.WriteProperly.
                        data.Write(RecordSeparator);
                        HelperMethods.WriteProperly(data, op);
                        HelperMethods.WriteProperly(data, "TABLE");
                    }
                    data.Write(FileSeparator);
                    data.Flush();
                }
            }
            finally
            {
                if (dataPipe != null)
                {
                    dataPipe.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes the six-column COLUMNS header on the calling thread, then hands the pipe to a
        /// background delegate that writes the rows. From that point the worker owns the pipe and
        /// disposes it.
        /// </summary>
        private void TransmitColumnsList(DataPipe dataPipe, string tableName)
        {
            var pipeStream = dataPipe.GetStream();

            var qvxThead = new QvxTableHeader
            {
                TableName = "COLUMNS",
                MajorVersion = "1",
                MinorVersion = "0",
                CreateUtcTime = DateTime.Now.ToUniversalTime(),
                UsesSeparatorByte = true,
                UsesSeparatorByteSpecified = true,

                Fields = new[]
                             {
                                 new QvxTableHeaderQvxFieldHeader()
                                     {
                                         FieldName = "TABLE_NAME",
                                         Type = QvxFieldType.QVX_TEXT,
                                         Extent = QvxFieldExtent.QVX_COUNTED,
                                         NullRepresentation = QvxNullRepresentation.QVX_NULL_NEVER,
                                         CodePage = StdEncoding.CodePage.ToString(),
                                         ByteWidth = "4"
                                     },
                                 new QvxTableHeaderQvxFieldHeader()
                                     {
                                         FieldName = "COLUMN_NAME",
                                         Type = QvxFieldType.QVX_TEXT,
                                         Extent = QvxFieldExtent.QVX_COUNTED,
                                         NullRepresentation = QvxNullRepresentation.QVX_NULL_NEVER,
                                         CodePage = StdEncoding.CodePage.ToString(),
                                         ByteWidth = "4"
                                     },
                                 new QvxTableHeaderQvxFieldHeader()
                                     {
                                         FieldName = "DATA_TYPE",
                                         Type = QvxFieldType.QVX_TEXT,
                                         Extent = QvxFieldExtent.QVX_COUNTED,
                                         NullRepresentation = QvxNullRepresentation.QVX_NULL_NEVER,
                                         CodePage = StdEncoding.CodePage.ToString(),
                                         ByteWidth = "4"
                                     },
                                 new QvxTableHeaderQvxFieldHeader()
                                     {
                                         FieldName = "IS_NULLABLE",
                                         Type = QvxFieldType.QVX_TEXT,
                                         Extent = QvxFieldExtent.QVX_COUNTED,
                                         NullRepresentation = QvxNullRepresentation.QVX_NULL_NEVER,
                                         CodePage = StdEncoding.CodePage.ToString(),
                                         ByteWidth = "4"
                                     },
                                 new QvxTableHeaderQvxFieldHeader()
                                     {
                                         FieldName = "REMARKS",
                                         Type = QvxFieldType.QVX_TEXT,
                                         Extent = QvxFieldExtent.QVX_COUNTED,
                                         NullRepresentation = QvxNullRepresentation.QVX_NULL_NEVER,
                                         CodePage = StdEncoding.CodePage.ToString(),
                                         ByteWidth = "4"
                                     },
                                 new QvxTableHeaderQvxFieldHeader()
                                     {
                                         FieldName = "IS_BLOB",
                                         Type = QvxFieldType.QVX_TEXT,
                                         Extent = QvxFieldExtent.QVX_COUNTED,
                                         NullRepresentation = QvxNullRepresentation.QVX_NULL_NEVER,
                                         CodePage = StdEncoding.CodePage.ToString(),
                                         ByteWidth = "4"
                                     }
                             }
            };
            // The header is followed by a single 0x00 byte before the worker writes any rows.
            qvxThead.Transmit(pipeStream);

            pipeStream.WriteByte(0x00);

            Action<DataPipe, string> internalTransmitColumnsList = InternalTransmitColumnsList;
            // The delegate itself is passed as the async state so that the completion callback can
            // call EndInvoke on it.
            internalTransmitColumnsList.BeginInvoke(dataPipe, tableName, InternalTransmitColumnsListCallback, internalTransmitColumnsList);
        }

        /// <summary>
        /// Runs on a thread-pool thread. An unknown operator name writes no rows, only the closing
        /// separator. The pipe is disposed in every case.
        /// </summary>
        private void InternalTransmitColumnsList(DataPipe dataPipe, string operatorName)
        {
            try
            {
                Logger.Debug("Data thread reporting in, starting to write columns list.");
                var pipeStream = dataPipe.GetStream();

                using (var data = new BinaryWriter(pipeStream, StdEncoding))
                {
                    var qvOp = Dataflow.WriteOperators.FirstOrDefault(op => op.FullName == operatorName) as QvOperator;
                    if (qvOp != null)
                    {
                        var columns = qvOp.GetColumns();

                        foreach (var column in columns)
                        {
                            data.Write(RecordSeparator);
                            HelperMethods.WriteProperly(data, operatorName);
                            HelperMethods.WriteProperly(data, column.FieldName);
                            HelperMethods.WriteProperly(data, column.Type.ToString());
                            // IS_NULLABLE is "True" unless the column's null representation is
                            // QVX_NULL_NEVER; bool.ToString gives "True" or "False".
                            HelperMethods.WriteProperly(data, (column.NullRepresentation != QvxNullRepresentation.QVX_NULL_NEVER).ToString());
                            // REMARKS is always empty, but the string is still written so that
                            // every row keeps all six fields.
                            HelperMethods.WriteProperly(data, string.Empty);
                            // IS_BLOB is "True" only for columns of type QVX_BLOB.
                            HelperMethods.WriteProperly(data, (column.Type == QvxFieldType.QVX_BLOB).ToString());
                        }
                    }

                    data.Write(FileSeparator);
                }
            }
            finally
            {
                if (dataPipe != null)
                {
                    dataPipe.Dispose();
                }

                Logger.Debug("Data thread reporting in, finished writing columns list.");
            }
        }

        /// <summary>
        /// Worker exceptions are logged here: an IOException, such as the reader closing the pipe
        /// early, as debug, any other as an error, so that none escapes on the callback thread.
        /// </summary>
        private void InternalTransmitColumnsListCallback(IAsyncResult result)
        {
            try
            {
                // EndInvoke rethrows any exception the worker raised, so it is caught and logged
                // here.
                var @delegate = (Action<DataPipe, string>)result.AsyncState;
                @delegate.EndInvoke(result);
            }
            catch (IOException ioException)
            {
                Logger.DebugFormat("There was a {0} sending columns list across the pipe: {1}", ioException.GetType(), ioException.Message);
            }
            catch (Exception exception)
            {
                Logger.Error("There was an error sending columns list across the pipe.", exception);
            }
            Logger.Debug("Data thread reporting in from columns transmission callback: asynchronous call completed.");
        }

        #endregion "Transmit Table, Columns"
    }
}
