/*
 * Pulls one report from a remote shell over SSH. It opens an interactive shell, starts the clint
 * tool, picks a menu item, fills up to two fields, runs the report, captures the '#'-separated
 * output and logs out. Connect builds the shell stream with its reader and writer. GetDataSsh
 * shares these across the whole exchange and reconnects first if any is missing or the client is
 * down. Its loop reads lines, queues the next command from what it sees, and sends a queued
 * command only when a read returns null. ParseData maps header positions onto the configured
 * columns, and Close ends the shell before the base connection.
 */
using BraroLio.Shared.Connectors;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Renci.SshNet.Common;
using System.Data;
using System.Text;
using BraroLio.Shared.Database.Models;
using Newtonsoft.Json;

namespace BraroLio.Connectors.AvayaSSH
{
    /// <summary>
    /// Drives one interactive shell per connection; the stream, reader and writer below are
    /// replaced on every Connect and used by GetDataSsh without further checks.
    /// </summary>
    public class AvayaSshConnector : SshConnector
    {
        /// <summary>
        /// Interactive shell on the base class's SSH client; both the reader and the writer wrap
        /// this same stream.
        /// </summary>
        private Renci.SshNet.ShellStream _stream;
        private StreamReader _reader;
        private StreamWriter _writer;
        /// <summary>
        /// Splits the fields of a report record and also tells report lines apart from prompts and
        /// status lines, both in GetDataSsh and in ParseData.
        /// </summary>
        private static readonly string SEPARATOR = "#";

        public AvayaSshConnector(ConnectorDTO connector, ILogger<BaseConnector> logger, IMemoryCache cache, IBaseConnectorHelper baseConnectorHelper) :
        base(connector, logger, cache, baseConnectorHelper)
        {


        }

        /// <summary>
        /// Connects through the base class, then opens a shell on the connected client; a failure
        /// in the base connect is returned unchanged.
        /// </summary>
        protected override async Task<ConnectResult> Connect(Dictionary<string, object> properties)
        {
            // The shell stream of an earlier connect is closed before its client is replaced.
            _stream?.Close();
            var result = await base.Connect(properties);
            if (!result.Connected)
            {
                return result;
            }

            try
            {
                // Opens the shell as terminal "Avaya Connector" with 80 columns, 24 rows, 800 by
                // 600 pixels and a 1024-byte buffer; only SshException is turned into a failed
                // result, and other exceptions reach the caller.
                _stream = _sshClient.CreateShellStream("Avaya Connector", 80, 24, 800, 600, 1024);
                _reader = new StreamReader(_stream);
                // AutoFlush sends each WriteLineAsync at once, so a command reaches the shell
                // before the loop waits for its reply.
                _writer = new StreamWriter(_stream) { AutoFlush = true };

            }
            catch (SshException)
            {
                return new ConnectResult { Connected = false, ErrorMessage = "Avaya Shell Stream connection failed" };
            }

            return new ConnectResult { Connected = true };
        }


        /// <summary>
        /// Runs the report named by the "menuItem" property and returns its rows; every failure
        /// path, including thrown exceptions, comes back as a Failure result rather than an
        /// exception.
        /// </summary>
        public override async Task<GetDataResult> GetDataSsh(ConnectorDataStructureDTO connectorDataStructure)
        {
            try
            {
                // The next command to send, or null when none is waiting; the exchange always
                // starts with RunClint, which is sent at the first null read.
                AvayaSshCommand? command = AvayaSshCommand.RunClint;

                var dataTable = BaseConnectorHelper.GetDefaultTable(connectorDataStructure);


                // Checked before any connect, so a request without a menu item never opens a
                // session.
                if (!connectorDataStructure.Properties.ContainsKey("menuItem"))
                {
                    return new GetDataResult(GetDataResultCode.Failure, ErrorMessage: "Menu item not found in properties");
                }

                // Reconnects with the connector's own properties, not the data structure's, when
                // the shell or client is missing or the client has dropped.
                if (_stream == null || _reader == null || _writer == null || _sshClient == null || !_sshClient.IsConnected)
                {
                    var connectResult = await Connect(ConnectorData.Properties);

                    if (!connectResult.Connected)
                    {
                        return new GetDataResult(GetDataResultCode.Failure, ErrorMessage: connectResult.ErrorMessage);
                    }
                }

                // running ends the loop; loggingOut means "logout" was sent and no farewell seen
                // yet; loggedOut means the farewell was seen and the loop waits for the shell
                // prompt.
                var running = true;
                var loggingOut = false;
                var loggedOut = false;

                string? errorMessage = null;
                // stepIndex is 1 after clint starts, 2 after the menu command, 3 after "run" and 4
                // after "logout"; it decides how each received line is read.
                var stepIndex = 0;
                // Counts null reads in a row with no command waiting; any non-null line sets it
                // back to zero.
                var nullCount = 0;
                var data = new StringBuilder();
                var line = await _reader.ReadLineAsync();
                while (running && _sshClient.IsConnected)
                {
                    // A null read means no output is waiting, so it is the point where the queued
                    // command is sent; sending only then keeps a command from being written while
                    // the shell is still printing.
                    if (line == null)
                    {
                        if (command != null)
                        {
                            switch (command)
                            {
                                case AvayaSshCommand.RunClint:
                                    var tmpCmd = "/cms/toolsbin/clint";
                                    await _writer.WriteLineAsync(tmpCmd);
                                    Logger.LogDebug("{ConnectorType} {ConnectorId} - Sending command {Command}", ConnectorData.Type, Id, tmpCmd);
                                    stepIndex = 1;
                                    break;
                                case AvayaSshCommand.DoMenuItem:
                                    // Double quotes and line breaks are removed from the menu item
                                    // so it cannot close the quoted argument or start a second
                                    // command.
                                    tmpCmd = $"do menu 0 \"{SanitizeArgument(connectorDataStructure.Properties["menuItem"])}\"";
                                    await _writer.WriteLineAsync(tmpCmd);
                                    Logger.LogDebug("{ConnectorType} {ConnectorId} - Sending command {Command}", ConnectorData.Type, Id, tmpCmd);
                                    stepIndex = 2;
                                    break;
                                case AvayaSshCommand.RunCustomReport:
                                    // Each field is set only when present and non-empty; a 50 ms
                                    // pause follows each one before the next command is written.
                                    if (connectorDataStructure.Properties.ContainsKey("field1"))
                                    {
                                        var field1 = connectorDataStructure.Properties["field1"].ToString();
                                        if (!string.IsNullOrEmpty(field1))
                                        {
                                            tmpCmd = $"set field 1 \"{SanitizeArgument(field1)}\"";
                                            await _writer.WriteLineAsync(tmpCmd);
                                            Logger.LogDebug("{ConnectorType} {ConnectorId} - Sending command {Command}", ConnectorData.Type, Id, tmpCmd);
                                            await Task.Delay(50);
                                        }

                                    }

                                    if (connectorDataStructure.Properties.ContainsKey("field2"))
                                    {
                                        var field2 = connectorDataStructure.Properties["field2"].ToString();
                                        if (!string.IsNullOrEmpty(field2))
                                        {
                                            tmpCmd = $"set field 2 \"{SanitizeArgument(field2)}\"";
                                            await _writer.WriteLineAsync(tmpCmd);
                                            Logger.LogDebug("{ConnectorType} {ConnectorId} - Sending command {Command}", ConnectorData.Type, Id, tmpCmd);
                                            await Task.Delay(50);
                                        }

                                    }

                                    tmpCmd = $"do \"run\"";
                                    await _writer.WriteLineAsync(tmpCmd);
                                    Logger.LogDebug("{ConnectorType} {ConnectorId} - Sending command {Command}", ConnectorData.Type, Id, tmpCmd);
                                    stepIndex = 3;
                                    break;
                                case AvayaSshCommand.Logout:
                                    tmpCmd = $"logout";
                                    await _writer.WriteLineAsync(tmpCmd);
                                    Logger.LogDebug("{ConnectorType} {ConnectorId} - Sending command {Command}", ConnectorData.Type, Id, tmpCmd);
                                    loggingOut = true;
                                    stepIndex = 4;
                                    break;
                            }

                            // The command is cleared after sending so it goes out once; the loop
                            // then waits for the shell's reply.
                            await Task.Delay(50);
                            command = null;
                        }
                        else
                        {
                            nullCount++;
                            // Eleven null reads in a row, each followed by the 500 ms wait below,
                            // give about five and a half seconds without output before this branch
                            // acts.
                            if(nullCount > 10)
                            {
                                nullCount = 0;
                                if (!loggingOut)
                                {
                                    // Before logout, a stall from step 1 on queues a logout and
                                    // records a timeout; at step 0 the counter is only reset.
                                    if (stepIndex >= 1)
                                    {
                                        Logger.LogError("{ConnectorType} {ConnectorId} - Connection timed out", ConnectorData.Type, Id);
                                        command = AvayaSshCommand.Logout;
                                        errorMessage = "Connection timed out after 5 seconds with no data";
                                    }
                                }

                                else
                                {
                                    // A stall during logout is not retried: the client is
                                    // disconnected and the loop ends with the error recorded.
                                    Logger.LogError("{ConnectorType} {ConnectorId} - Connection Failed", ConnectorData.Type, Id);
                                    errorMessage = "Logout failed after 5 seconds, disconnecting SSH client";
                                    running = false;
                                    _sshClient.Disconnect();
                                }
                            }

                            Logger.LogDebug("{ConnectorType} {ConnectorId} - Waiting for response", ConnectorData.Type, Id);
                            await Task.Delay(500);
                        }

                    }
                    else
                    {
                        nullCount = 0;
                        Logger.LogDebug("{ConnectorType} {ConnectorId} - Received: {Data}", ConnectorData.Type, Id, line);
                        // The farewell is checked before the error test, so it is caught even if
                        // the line also holds the word "error".
                        if (line.Contains("later!"))
                        {
                            loggingOut = false;
                            loggedOut = true;
                        }
                        else if (loggedOut && line.TrimEnd().EndsWith('$'))
                        {
                            running = false;
                        }
                        else if (line.Contains("Error", StringComparison.OrdinalIgnoreCase) || line.Contains("No permission", StringComparison.OrdinalIgnoreCase))
                        {
                            if (stepIndex >= 1)
                            {
                                command = AvayaSshCommand.Logout;
                                errorMessage = line;
                            }
                            else
                            {
                                // Before clint has been started, the loop stops without recording
                                // an error, so the result is Success with an empty table.
                                running = false;
                            }
                        }
                        else
                        {
                            if (stepIndex == 1)
                            {
                                // Only a bare "> >" or ">" prompt after starting clint moves on to
                                // the menu command; any other line is ignored.
                                if (line.Trim() == "> >" || line.Trim() == ">")
                                {
                                    command = AvayaSshCommand.DoMenuItem;
                                }
                            }
                            else if (stepIndex == 2)
                            {
                                // After the menu command, any line ending in '>' is taken as the
                                // prompt for the field and run commands.
                                if (line.TrimEnd().EndsWith('>'))
                                {
                                    command = AvayaSshCommand.RunCustomReport;
                                }
                            }
                            else if (stepIndex == 3)
                            {
                                // The first line with '#' is the report header; it and everything
                                // after it are read in bulk instead of line by line.
                                if (line.Contains(SEPARATOR))
                                {
                                    data.Append(line);
                                    // A dropped session ends the reading, and the loop below then
                                    // reports the failure.
                                    while (_sshClient.IsConnected)
                                    {
                                        // Each pass takes what the stream gives until a read
                                        // returns nothing; the pieces are joined without line
                                        // breaks, and only '|' later splits them into records.
                                        var chunk = await _reader.ReadToEndAsync();
                                        Logger.LogDebug("{ConnectorType} {ConnectorId} - Received data: {Data}", ConnectorData.Type, Id, chunk);
                                        data.Append(chunk);
                                        // "+Exit" or "{ Successful }" marks the end of the report.
                                        // It is looked for in all that was read, since a marker
                                        // can arrive split over two reads.
                                        var received = data.ToString();
                                        if (received.Contains("+Exit") || received.Contains("{ Successful }"))
                                        {
                                            Logger.LogDebug("{ConnectorType} {ConnectorId} - End of data", ConnectorData.Type, Id);
                                            break;
                                        }
                                        // Waits 10 ms before reading again when no end marker has
                                        // arrived yet.
                                        await Task.Delay(10);
                                    }
                                    Logger.LogDebug("{ConnectorType} {ConnectorId} - Parsing data", ConnectorData.Type, Id);
                                    ParseData(dataTable, connectorDataStructure, data.ToString());
                                    Logger.LogDebug("{ConnectorType} {ConnectorId} - Logging out", ConnectorData.Type, Id);
                                    // The logout is queued after parsing, so a timeout or error
                                    // during logout still replaces the parsed rows with a Failure.
                                    command = AvayaSshCommand.Logout;

                                }
                                else if (line.TrimEnd().EndsWith("{ Successful }") || line.TrimEnd().EndsWith("{ No records found }"))
                                {
                                    Logger.LogDebug("{ConnectorType} {ConnectorId} - Logging out", ConnectorData.Type, Id);
                                    command = AvayaSshCommand.Logout;
                                }
                            }
                        }
                    }

                    // The next line is read only while running, so a loop that has ended does not
                    // wait on the stream again.
                    if (running)
                    {
                        await Task.Delay(1);
                        line = await _reader.ReadLineAsync();
                    }

                }

                // The loop ends with running still set only when the session dropped; before the
                // logout began, the report is not complete.
                if (running && !loggingOut && !loggedOut && errorMessage == null)
                {
                    errorMessage = "SSH connection lost before the report was complete";
                }

                // Any recorded error wins over data parsed before it, so a timeout during logout
                // still returns Failure.
                if (errorMessage != null)
                {
                    return new GetDataResult(GetDataResultCode.Failure, ErrorMessage: errorMessage);
                }

                // Success returns the table, its JSON form and its row count; zero rows is still a
                // success.
                return new GetDataResult(GetDataResultCode.Success, dataTable, JsonConvert.SerializeObject(dataTable), dataTable.Rows.Count);

            }
            catch (Exception ex)
            {
                // An exception leaves the session as it was; the next call reuses it if the client
                // is still connected.
                return new GetDataResult(GetDataResultCode.Failure, ErrorMessage: $"Data retrieval failed with the following error: {ex.Message}");
            }


        }

        /// <summary>
        /// Returns the value's text with double quotes, CR and LF removed, and an empty string for
        /// null; for example a value of Daily "A" becomes Daily A.
        /// </summary>
        private static string SanitizeArgument(object? value)
        {
            var text = value?.ToString() ?? string.Empty;
            return text.Replace("\"", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
        }

        /// <summary>
        /// Turns the captured text into rows: '|' separates records and '#' separates fields, and
        /// the first record holding '#' gives the header names.
        /// </summary>
        private void ParseData(DataTable dataTable, ConnectorDataStructureDTO connectorDataStructure, string data)
        {
            // Empty text adds no rows and leaves the table untouched.
            if (!string.IsNullOrEmpty(data))
            {
                var lines = data.Split('|');
                var headerRead = false;
                var headers = new Dictionary<string, int>();
                var dataStructure = connectorDataStructure.DataStructure;

                // Counts every '|' segment, including those without '#' that are skipped below.
                Logger.LogDebug("{ConnectorType} {ConnectorId} - {Rows} rows found", ConnectorData.Type, Id, lines.Length);

                try
                {
                    // Segments without '#', such as prompts or status text, are skipped; the
                    // record and every field are trimmed before use.
                    foreach (var item in lines)
                    {
                        if (item.Contains(SEPARATOR))
                        {
                            var parts = item.Trim().Split(SEPARATOR).Select(x => x.Trim()).ToArray();
                            if (!headerRead)
                            {
                                for (int i = 0; i < parts.Length; i++)
                                {
                                    // A repeated header name keeps its first position.
                                    headers.TryAdd(parts[i], i);
                                }
                                // Header names map to positions; for example "Split#Calls#Time"
                                // gives Split 0, Calls 1, Time 2.
                                headerRead = true;
                                continue;
                            }
                            else
                            {
                                //We now have the headers. Parse the data into the DataTable
                                var skip = false;
                                // foundMatch notes whether any configured column found its header;
                                // a record where none did is not added.
                                var foundMatch = false;
                                // Values are stored by the index of the structure's columns and
                                // added positionally, so the table's columns must follow the same
                                // order.
                                var rowValues = new object[dataStructure.Columns.Count];
                                for (int i = 0; i < dataStructure.Columns.Count; i++)
                                {
                                    var isList = dataStructure.Columns[i].IsList;
                                    var primaryKey = dataStructure.Columns[i].PrimaryKey;
                                    var originalName = dataStructure.Columns[i].OriginalName;
                                    // A list column names several headers joined by ';' and
                                    // gathers one value from each header present, in the order
                                    // named.
                                    if (isList)
                                    {
                                        var list = new List<string>();
                                        var found = false;
                                        var splitKeys = originalName.Split(';');
                                        foreach (var k in splitKeys)
                                        {
                                            if (headers.ContainsKey(k))
                                            {
                                                // A record shorter than the header gives null here;
                                                // the typed cases below drop it.
                                                list.Add(parts.ElementAtOrDefault(headers[k]));
                                                foundMatch = true;
                                                found = true;
                                            }

                                        }

                                        // A key column none of whose headers exist drops the whole
                                        // record.
                                        if (primaryKey && !found)
                                        {
                                            skip = true;
                                            break;
                                        }

                                        switch (dataStructure.Columns[i].Type)
                                        {

                                            // Values are read as seconds; with the header above
                                            // and the record "5#12#90", a Time list over
                                            // "Calls;Time" gives 12 s and 1 min 30 s.
                                            case DataType.Time:
                                                {
                                                    var timeSpanList = new List<TimeSpan>();
                                                    foreach (var x in list)
                                                    {
                                                        if (double.TryParse(x, out var dbl))
                                                        {
                                                            timeSpanList.Add(TimeSpan.FromSeconds(dbl));
                                                        }
                                                    }

                                                    rowValues[i] = timeSpanList;
                                                    // continue goes on to the next column and leaves the
                                                    // type switch; values that fail to parse are dropped
                                                    // from the list, not replaced.
                                                    continue;
                                                }

                                            case DataType.Boolean:
                                                {
                                                    var boolList = new List<bool>();
                                                    foreach (var x in list)
                                                    {
                                                        if (bool.TryParse(x, out var b))
                                                        {
                                                            boolList.Add(b);
                                                        }
                                                    }

                                                    rowValues[i] = boolList;
                                                    continue;
                                                }

                                            case DataType.Number:
                                                {
                                                    var numList = new List<double>();
                                                    foreach (var x in list)
                                                    {
                                                        if (double.TryParse(x, out var dbl))
                                                        {
                                                            numList.Add(dbl);
                                                        }
                                                    }

                                                    rowValues[i] = numList;
                                                    continue;
                                                }

                                            // Null and empty strings are dropped, so the list can
                                            // be shorter than the number of headers named.
                                            default:
                                                {
                                                    var strList = new List<string>();
                                                    foreach (var x in list)
                                                    {
                                                        if (!x.IsNullOrEmpty())
                                                        {
                                                            strList.Add(x);
                                                        }
                                                    }

                                                    rowValues[i] = strList;
                                                    continue;
                                                }
                                        }


                                    }

                                    else
                                    {
                                        // A missing header leaves the value null; unless the
                                        // column is a key, the record is kept with the defaults
                                        // below.
                                        string value = null;
                                        if (headers.ContainsKey(originalName))
                                        {
                                            // A row with fewer fields than the header gives null.
                                            value = parts.ElementAtOrDefault(headers[originalName]);
                                            foundMatch = true;
                                        }
                                        else if (dataStructure.Columns[i].PrimaryKey)
                                        {
                                            skip = true;
                                            break;
                                        }




                                        switch (dataStructure.Columns[i].Type)
                                        {
                                            case DataType.Time:
                                                {
                                                    // With the record "5#12#90", a Time column on "Time"
                                                    // gets 1 min 30 s; text that does not parse gives
                                                    // zero.
                                                    if (double.TryParse(value, out var dbl))
                                                    {
                                                        rowValues[i] = TimeSpan.FromSeconds(dbl);
                                                    }
                                                    else
                                                    {
                                                        rowValues[i] = TimeSpan.Zero;
                                                    }

                                                    break;
                                                }
                                            case DataType.Boolean:
                                                {
                                                    // Only text that bool.TryParse accepts, such as
                                                    // "true" or "False", counts; anything else becomes
                                                    // false.
                                                    if (bool.TryParse(value, out var b))
                                                    {
                                                        rowValues[i] = b;
                                                    }
                                                    else
                                                    {
                                                        rowValues[i] = false;
                                                    }

                                                    break;
                                                }

                                            case DataType.Number:
                                                {
                                                    // Parsed with the current culture; text that does
                                                    // not parse becomes 0, so a missing value and a real
                                                    // zero look the same.
                                                    if (double.TryParse(value, out var dbl))
                                                    {
                                                        rowValues[i] = dbl;
                                                    }
                                                    else
                                                    {
                                                        rowValues[i] = 0d;
                                                    }

                                                    break;
                                                }

                                            default:
                                                {
                                                    // Text columns keep the field as read, including
                                                    // null when the header or field is missing.
                                                    rowValues[i] = value;
                                                    break;
                                                }
                                        }
                                    }
                                }
                                try
                                {
                                    // A record is added only when it was not skipped for a missing
                                    // key and at least one column found its header.
                                    if (!skip && foundMatch)
                                    {
                                        dataTable.Rows.Add(rowValues);
                                    }
                                }
                                catch (System.Data.ConstraintException)
                                {
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error stops parsing and is only logged; rows added before it stay in the
                    // table.
                    Logger.LogError(ex, "{ConnectorType} {ConnectorId} - An exception occured", ConnectorData.Type, Id);
                }


            }
        }

        /// <summary>
        /// Closes the shell stream before the base class closes the connection; the reader and
        /// writer are not disposed.
        /// </summary>
        public override void Close()
        {
            _stream?.Close();
            base.Close();

        }
    }
}
