// Stand-in for the IceLib bridge service that feeds the GenesysPureConnect connector with
// the telephony server's live statistics. It connects to the connector's listener on
// 127.0.0.1:--port, retrying every half second until the listener is up (and again after the
// connection drops), and sends the statistics of the data file given with --DataFile: a JSON array
// of {"Id","Type":"skill|workgroup|agent","IceLibData":{...}}, sent as one ASCII frame per Type
// (a JSON array ended by {<EOF>}). It then sends {<PING>} every --interval ms (1000 by default)
// and sends the frames again whenever the data file has changed.
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

var options = new Dictionary<string, string>();
for (var index = 0; index + 1 < args.Length; index += 2)
    options[args[index].TrimStart('-')] = args[index + 1];
var port = int.Parse(options["port"]);
var dataFile = options["DataFile"];
var interval = int.Parse(options.GetValueOrDefault("interval", "1000"));

while (true)
{
    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    try
    {
        socket.Connect("127.0.0.1", port);
    }
    catch (SocketException)
    {
        Thread.Sleep(500);
        continue;
    }
    Console.WriteLine($"[bridge] connected to 127.0.0.1:{port}");

    try
    {
        string sent = null;
        // The connector never writes, so a readable socket with nothing to read has been closed.
        while (!(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0))
        {
            var text = File.ReadAllText(dataFile);
            if (text != sent)
            {
                var frames = JsonNode.Parse(text)!.AsArray().GroupBy(x => (string)x!["Type"])
                    .Select(group => new JsonArray(group.Select(x => x!.DeepClone()).ToArray()).ToJsonString() + "{<EOF>}").ToList();
                foreach (var frame in frames)
                    socket.Send(Encoding.ASCII.GetBytes(frame));
                sent = text;
                Console.WriteLine($"[bridge] sent {frames.Count} frames");
            }

            socket.Send(Encoding.ASCII.GetBytes("{<PING>}"));
            Thread.Sleep(interval);
        }
    }
    catch (SocketException)
    {
    }
    Console.WriteLine("[bridge] disconnected");
    Thread.Sleep(500);
}
