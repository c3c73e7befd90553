/*
 * Runs a loopback TCP server that a bridge process connects to, and turns the text it sends into
 * updates on the shared PureConnectData. StartIceLibDataRetriever launches the accept-and-read
 * loop on a background task, and StopIceLibSocket ends it by cancelling the token and disposing
 * the sockets, which unblocks the pending Accept or Receive. Incoming text is buffered and ping
 * markers are stripped from it. The text is then split on the end-of-file marker, and each
 * completed frame is parsed as a JSON array whose first element's type picks the workgroup, agent
 * or skill update. BridgeConnected is set true when a client is accepted and false only after a
 * socket error while the bridge service is down.
 */
using BraroLio.Connectors.GenesysPureConnect.Models;
using BraroLio.Shared.Connectors;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace BraroLio.Connectors.GenesysPureConnect.DataRetrieval
{
    public class IceLibDataRetriever
    {
        /// <summary>
        /// Read from the "socketPort" connector property and left at 0 when that key is absent;
        /// int.Parse throws if the value is not numeric.
        /// </summary>
        private readonly int socketPort;
        private readonly PureConnectData _pureConnectData;
        private readonly ILogger<BaseConnector> _logger;

        private Socket? listener;
        private Socket? clientSocket;

        public bool BridgeConnected = false;

        /// <summary>
        /// Shared by Start and Stop: Stop cancels it, and Start replaces it before each new loop.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// The caller's PureConnectData instance is stored, so every update made here lands in the
        /// object the caller holds.
        /// </summary>
        public IceLibDataRetriever(ref PureConnectData pureConnectData, Dictionary<string, object> connectorProperties, ILogger<BaseConnector> logger)
        {
            _pureConnectData = pureConnectData;
            _logger = logger;

            if (connectorProperties.ContainsKey("socketPort"))
            {
                socketPort = int.Parse(connectorProperties["socketPort"].ToString());
            }
        }

        public void StartIceLibDataRetriever()
        {
            _logger.LogInformation("Starting IceLib data retriever");
            // A running loop keeps its listener: a second loop could never bind the port, and
            // StopIceLibSocket would release only the second's listener.
            if (listener != null && !cts.IsCancellationRequested)
                return;

            // The previous source is disposed and replaced so a restart after StopIceLibSocket
            // gets a token that is not already cancelled; the stopped loop keeps its own token.
            cts.Dispose();
            cts = new CancellationTokenSource();
            var cancellationToken = cts.Token;
            // The task is not kept, so faults must be handled inside ExecuteIceLibSocket, and
            // LongRunning covers the lambda only up to its first await.
            Task.Factory.StartNew(async () => await ExecuteIceLibSocket(cancellationToken), cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Serves one client at a time and goes back to Accept after each connection ends, until
        /// the token is cancelled.
        /// </summary>
        private async Task ExecuteIceLibSocket(CancellationToken cancellationToken)
        {
            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Loopback, socketPort);
            listener = new Socket(IPAddress.Loopback.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                // Binding is retried every second while the port is taken; if Stop disposes the
                // listener here, Bind throws ObjectDisposedException, which reaches the outer
                // catch and ends the method.
                while (!listener.IsBound)
                {
                    try
                    {
                        listener.Bind(localEndPoint);
                        listener.Listen(100);
                    }
                    catch (SocketException)
                    {
                        await Task.Delay(1000);
                    }
                }

                while (!cancellationToken.IsCancellationRequested)
                {
                    // Holds decoded text not yet consumed as a frame, and starts empty for each
                    // accepted connection.
                    var aggregate = string.Empty;

                    try
                    {
                        // Blocks until the bridge connects; if Stop disposes the listener
                        // meanwhile, the exception is caught below and the outer loop re-checks
                        // the token.
                        clientSocket = listener.Accept();
                        BridgeConnected = true;
                        var bytes = new byte[1024];
                        // Sized from GetMaxCharCount of the 1024-byte buffer, so one decoded read
                        // always fits.
                        var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
                        var decoder = Encoding.UTF8.GetDecoder();

                        while (!cancellationToken.IsCancellationRequested && clientSocket.Connected)
                        {
                            // Checked before each Receive so that a peer that has closed ends this
                            // loop.
                            if (!IsSocketConnected(clientSocket))
                                break;

                            var receivedAmount = clientSocket.Receive(bytes);
                            // The decoder keeps the first bytes of a UTF-8 character split across
                            // reads until its last byte arrives.
                            aggregate += new string(chars, 0, decoder.GetChars(bytes, 0, receivedAmount, chars, 0));

                            if (aggregate.IndexOf(PureConnectConstants.PingIdentifier) > -1)
                            {
                                _logger.LogTrace("Received ping");
                                aggregate = aggregate.Replace(PureConnectConstants.PingIdentifier, string.Empty);
                            }

                            if (aggregate.IndexOf(PureConnectConstants.EndOfFileIdentifier) > -1)
                            {
                                _logger.LogTrace("Received raw data");
                                // Example: with aggregate "A{<EOF>}B", frames is ["A","B"] and
                                // data is "A". The Remove below then drops 1 + 7 characters and
                                // leaves "B" to be completed by later reads.
                                var frames = aggregate.Split(PureConnectConstants.EndOfFileIdentifier);
                                var data = frames[0];

                                try
                                {
                                    OnDataReceived(data);
                                }
                                catch (Exception e)
                                {
                                    // A frame that cannot be read is skipped; the frames after it
                                    // are still read.
                                    _logger.LogError(e, "The following error occured while reading the IceLib data: " + e.Message);
                                }

                                // Drops the parsed frame and its marker but keeps any partial next
                                // frame in the buffer.
                                if (frames.Length > 1)
                                    aggregate = aggregate.Remove(0, data.Length + PureConnectConstants.EndOfFileIdentifier.Length);
                                else
                                    aggregate = string.Empty;
                            }
                        }

                        // Once the connection ends, the client socket is disposed and the shared
                        // waiting skill values are reset before the next Accept.
                        clientSocket.Dispose();

                        _pureConnectData.ResetWaitingSkillValues();
                    }
                    catch (SocketException)
                    {
                        // ServiceController is Windows-only, so on other platforms BridgeConnected
                        // keeps its value here.
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            using ServiceController bridgeController = new ServiceController("BraroLioGenesysPureConnectBridge");
                            bridgeController.Refresh();

                            // BridgeConnected becomes false only when the bridge service is
                            // neither running nor starting.
                            if (bridgeController.Status != ServiceControllerStatus.Running
                                && bridgeController.Status != ServiceControllerStatus.StartPending)
                                BridgeConnected = false;
                        }

                        if (clientSocket != null)
                            clientSocket.Dispose();
                    }
                    catch (ObjectDisposedException ode)
                    {
                        // Raised when Stop disposes a socket during a call; it is logged, and the
                        // loop condition then sees the cancelled token.
                        _logger.LogError(ode, ode.Message);
                    }
                }
            }
            catch (Exception e)
            {
                // Any other exception ends the method, and no listener runs again until
                // StartIceLibDataRetriever is called.
                _logger.LogError(e, "The following error occured while trying to retrieve the IceLib data: " + e.Message);
            }
        }

        /// <summary>
        /// This function determines the connection status of the connected host
        /// </summary>
        private bool IsSocketConnected(Socket socket)
        {
            // Polls for up to 1000 microseconds; a socket that is readable with 0 bytes available
            // means the peer has closed the connection.
            bool readable = socket.Poll(1000, SelectMode.SelectRead);
            bool noDataAvailable = (socket.Available == 0);

            if ((readable && noDataAvailable) || !socket.Connected)
                return false;

            return true;
        }

        /// <summary>
        /// Deserializes the frame once to read the first item's Type, then again as a list of the
        /// matching model. Types other than the three constants are ignored, and an empty or null
        /// array throws, which the caller logs.
        /// </summary>
        private void OnDataReceived(string data)
        {
            _logger.LogDebug("Received data: " + data);
            var firstItem = JsonConvert.DeserializeObject<List<IceLibSocketData>>(data)[0];

            switch(firstItem.Type)
            {
                case PureConnectConstants.WorkgroupType:
                {
                    _logger.LogTrace("Workgroup data received");
                    var workgroupData = JsonConvert.DeserializeObject<List<Workgroup>>(data);
                    _pureConnectData.AddOrUpdateWorkgroupData(workgroupData);
                    break;
                }
                    
                case PureConnectConstants.AgentType:
                {
                    _logger.LogTrace("Agent data received");
                    var agentData = JsonConvert.DeserializeObject<List<Agent>>(data);
                    _pureConnectData.AddOrUpdateAgentData(agentData);
                    break;
                }

                case PureConnectConstants.SkillType:
                {
                    _logger.LogTrace("Skill data received");
                    var skillData = JsonConvert.DeserializeObject<List<Skill>>(data);
                    _pureConnectData.AddOrUpdateSkillData(skillData, false);
                    break;
                }
            }
        }

        /// <summary>
        /// The token is cancelled before the sockets are disposed, so the loop sees cancellation
        /// when the disposal wakes Accept or Receive with an exception.
        /// </summary>
        public void StopIceLibSocket()
        {
            cts.Cancel();

            if (listener != null)
                listener.Dispose();

            if (clientSocket != null)
                clientSocket.Dispose();
        }
    }
}
