using BraroLio.Connectors.Genesys.DataModels;
using BraroLio.Connectors.Genesys.DataModels.Websocket;
using log4net;
using Newtonsoft.Json;
using WebSocket4Net;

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
    /// <summary>
    /// The connector's CreateWebsockets, which makes new channels and sockets.
    /// </summary>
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
            webSocket.MessageReceived += (_, e) => HandleMessage(e.Message);
            WebSockets.Add(webSocket);

            if (!webSocket.OpenAsync().Result) return false;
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
