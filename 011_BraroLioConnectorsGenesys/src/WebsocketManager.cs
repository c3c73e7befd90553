using BraroLio.Connectors.Genesys.DataModels;
using BraroLio.Connectors.Genesys.DataModels.Websocket;
using System.Security.Authentication;
using log4net;
using Newtonsoft.Json;
using WebSocketSharp;

namespace BraroLio.Connectors.Genesys;

/// <summary>
/// Keeps one websocket client per notification channel and hands each notification to the
/// observations or the details callback by its topic; other topics, such as the heartbeat on
/// channel.metadata, are ignored.
/// </summary>
public class WebsocketManager
{
    private static readonly ILog _log = LogManager.GetLogger(typeof(WebsocketManager));
    private readonly Action<WebsocketJsonModel> _updateObservations;
    private readonly Action<WebsocketDetailsJsonModel> _updateDetails;
    private readonly Func<Task<bool>> _createWebsockets;

    public List<WebSocket> WebSockets { get; private set; } = new();

    public WebsocketManager(Action<WebsocketJsonModel> updateObservations,
        Action<WebsocketDetailsJsonModel> updateDetails, Func<Task<bool>> createWebsockets)
    {
        _updateObservations = updateObservations;
        _updateDetails = updateDetails;
        _createWebsockets = createWebsockets;
    }

    /// <summary>
    /// Replaces the clients with one connected client per channel. False when a client could not
    /// connect.
    /// </summary>
    public bool CreateWebSocketClients(List<GenesysWebSocketInfo> webSocketInfoList)
    {
        WebSockets = new List<WebSocket>();
        foreach (var webSocketInfo in webSocketInfoList)
        {
            var webSocket = new WebSocket(webSocketInfo.ConnectUri);
            // The library asks for SSL 3 / TLS 1.0 by default; None lets the system pick.
            webSocket.SslConfiguration.EnabledSslProtocols = SslProtocols.None;
            webSocket.OnMessage += (_, e) => HandleMessage(e.Data);
            // A close handshake the server started (our own Close sends no status code) leaves the
            // channel without a client, so the sockets are built anew.
            webSocket.OnClose += (_, e) =>
            {
                if (e.WasClean && e.Code != (ushort)CloseStatusCode.NoStatus) _createWebsockets();
            };
            WebSockets.Add(webSocket);

            webSocket.Connect();
            if (webSocket.ReadyState != WebSocketState.Open) return false;
        }

        return true;
    }

    public void HandleMessage(string message)
    {
        try
        {
            var topicName = JsonConvert.DeserializeObject<WebsocketJsonModel>(message).TopicName;
            if (topicName.EndsWith(".observations.details"))
            {
                _updateDetails(JsonConvert.DeserializeObject<WebsocketDetailsJsonModel>(message));
            }
            else if (topicName.EndsWith(".observations"))
            {
                _updateObservations(JsonConvert.DeserializeObject<WebsocketJsonModel>(message));
            }
        }
        catch (Exception ex)
        {
            _log.Error("HandleMessage: " + ex.Message);
        }
    }
}
