/*
 * Connects to a Genesys Pure Cloud organisation with a client-credentials OAuth token, then keeps
 * two in-memory queue tables current and serves filtered, paged copies of them through GetData.
 * Connect obtains the token and runs ConnectorSetup. ConnectorSetup derives the API host from the
 * authorization URL, loads the queue list, seeds the tables, fetches available users, opens
 * websockets for realtime metrics and starts a background loop. Every three seconds until its
 * token source is cancelled, that loop reconciles the queue list hourly, recomputes
 * longest-waiting seconds, rebuilds lost or expired websockets, refreshes available users once a
 * minute and pulls historic metrics. Realtime websocket messages reach the same table object
 * through the callbacks wired in the constructor.
 */
using BraroLio.Connectors.Genesys.DataModels;
using BraroLio.Connectors.Genesys.DataModels.Websocket;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BraroLio.Shared;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Connectors.Rest;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models.DTOs;

namespace BraroLio.Connectors.Genesys
{
    public class GenesysConnector : RestConnector
    {
        /// <summary>
        /// Collects ids reported as available; CheckNewStatus only ever adds to it, so an id stays
        /// after that user stops being available.
        /// </summary>
        private List<string> userActiveIdList;
        /// <summary>
        /// API host derived in ConnectorSetup; it stays empty until then, and every Genesys API
        /// call below takes it as its base.
        /// </summary>
        private string _apiServerUrl;
        /// <summary>
        /// Local time after which the queue list is fetched again; its default DateTime.MinValue
        /// lets the first check run at once.
        /// </summary>
        private DateTime lastQueueCheckTime;
        /// <summary>
        /// Local time after which available users are fetched again; it starts at DateTime.MinValue
        /// for the same reason.
        /// </summary>
        private DateTime lastStatusCheckTime;
        /// <summary>
        /// Cancels the background polling loop; it is replaced on every setup and cancelled by
        /// Close.
        /// </summary>
        private CancellationTokenSource cts;

        private readonly GenesysConnectorDataTables _genesysConnectorDataTables;
        /// <summary>
        /// Built from the base class's GET, POST and DELETE request delegates rather than its own
        /// client.
        /// </summary>
        private readonly GenesysApiCalls _genesysApiCalls;
        /// <summary>
        /// Realtime and details messages are routed into the tables through the callbacks given
        /// here, and CreateWebsockets is passed so the manager can rebuild the sockets.
        /// </summary>
        private readonly WebsocketManager webSocketManager;
        private readonly GenesysQueueResponse genesysQueueResponse;

        /// <summary>
        /// Current queue list; null until ConnectorSetup runs, and replaced as a whole when
        /// CheckNewQueues sees a fresh list.
        /// </summary>
        private List<GenesysQueue> queues;
        /// <summary>
        /// One channel entry per topic group, filled by CreateWebSocketConnections; its count is
        /// compared with the manager's sockets to detect lost ones.
        /// </summary>
        private List<GenesysWebSocketInfo> webSocketInfoList;

        public GenesysConnector(ConnectorDTO connector, ILogger<BaseConnector> logger, IMemoryCache cache,
            IBaseConnectorHelper baseConnectorHelper) : base(connector, logger, cache, baseConnectorHelper)
        {
            _apiServerUrl = "";
            cts = new CancellationTokenSource();
            userActiveIdList = new List<string>();
            _genesysConnectorDataTables = new GenesysConnectorDataTables();
            _genesysApiCalls = new GenesysApiCalls(GetRequest, PostRequest, DeleteRequest);
            webSocketManager = new WebsocketManager(_genesysConnectorDataTables.UpdateRealtimeQueueData,
                _genesysConnectorDataTables.UpdateLongestWaitingDict, CreateWebsockets);
            webSocketInfoList = new List<GenesysWebSocketInfo>();
            genesysQueueResponse = new GenesysQueueResponse();
        }
        protected override async Task<ConnectResult> Connect(Dictionary<string, object> properties)
        {
            try
            {
                var optionalOAuthProperties = new List<string>
                {
                    "authorizationUrl"
                };
                // TryAdd leaves a caller-supplied grant type untouched and only defaults a missing
                // one to client_credentials before the property checks.
                properties.TryAdd("grantType", "client_credentials");

                // The standard OAuth2 properties and authorizationUrl must all be present before
                // any request is sent.
                if (!RestConnectorHelper.ContainsAllNeededOAuth2Properties(properties) ||
                    !RestConnectorHelper.ContainsAllAdditionalProperties(properties, optionalOAuthProperties))
                {
                    var message = $"{ConnectorData.Type} {ConnectorData.Id} - Authorization URL property missing";
                    Logger.LogError(message);
                    return new ConnectResult()
                    {
                        Connected = false,
                        ErrorMessage = message,
                    };
                }
                
                var authorizeUrl = $"{properties["authorizationUrl"]}";
                var genesysApiToken = await CreateGenesysAccessToken(properties, authorizeUrl);
                if (genesysApiToken == null)
                {
                    var message = $"{ConnectorData.Type} {ConnectorData.Id} - Could not create access token for Genesys Pure Cloud";
                    Logger.LogError(message);
                    return new ConnectResult()
                    {
                        Connected = false,
                        ErrorMessage = message,
                    };
                }
                
                // ExpireDate below needs a lifetime, so a missing one ends the connect as a
                // failure; non-numeric text makes int.Parse throw, and the catch turns that into a
                // failed result.
                if (genesysApiToken.ExpiresIn == "" || genesysApiToken.ExpiresIn == null)
                {
                    return new ConnectResult()
                    {
                        Connected = false,
                        ErrorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - Token is expired"
                    };
                }

                // Example: ExpiresIn "3600" gives an ExpireDate one hour after now, in UTC.
                genesysApiToken.ExpireDate = DateTime.UtcNow.AddSeconds(int.Parse(genesysApiToken.ExpiresIn));
                SetApiToken(genesysApiToken);
                Logger.LogInformation("{ConnectorType} {ConnectorId} - Started", ConnectorData.Type, Id);
                // Queues, websockets and the polling loop are only set up when the response
                // carried an access token.
                if (genesysApiToken.AccessToken != null) await ConnectorSetup(properties);
                return new ConnectResult
                {
                    Connected = true
                };
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                return new ConnectResult
                {
                    Connected = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Posts a form-encoded client_credentials grant with HTTP Basic auth built from
        /// clientId:clientSecret, encoded as ISO-8859-1 bytes and then Base64, and returns the
        /// response body deserialised as ApiToken.
        /// </summary>
        private async Task<ApiToken> CreateGenesysAccessToken(Dictionary<string, object> properties, string tokenUrl)
        {
            var request = new RestRequest(tokenUrl, Method.Post);
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");

            var credentials = properties["clientId"] + ":" + properties["clientSecret"];
            var encodedCredentials = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(credentials));
            var basicAuthorization = "Basic " + encodedCredentials;

            request.AddHeader("Authorization", basicAuthorization);
            request.AddParameter("grant_type", "client_credentials", ParameterType.GetOrPost);
            
            var response =  await Client.ExecuteAsync(request);
            return JsonConvert.DeserializeObject<ApiToken>(response.Content);
        }
        
        /// <summary>
        /// Runs synchronously and wraps every outcome in a completed task: it copies the chosen
        /// table into the structure's column layout, filters it, pages it and serialises the page
        /// to JSON.
        /// </summary>
        public override Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure,
            List<QueryParameterDTO>? queryParameters = null, int? pageIndex = null, int? pageAmount = null,
            List<string>? orderBy = null)
        {
            try
            {
                var dataTable = new DataTable();
              
                // The category property picks which in-memory table is copied; any other category
                // is answered with Failure.
                switch (connectorDataStructure.Properties["category"] as string)
                {
                    case "GenesysPureCloud.historicQueue":
                        dataTable = CreateAndFillDataTable(connectorDataStructure, _genesysConnectorDataTables.HistoricQueueData);
                        break;
                    case "GenesysPureCloud.realtimeQueue":
                        dataTable = CreateAndFillDataTable(connectorDataStructure, _genesysConnectorDataTables.RealtimeQueueData);
                        break;
                    default:
                        return Task.FromResult(new GetDataResult(GetDataResultCode.Failure,
                            null,
                            $"{ConnectorData.Type} {ConnectorData.Id} - Data type not supported"));
                }

                if (queryParameters != null)
                {
                    dataTable = BaseConnectorHelper.FilterData(dataTable, connectorDataStructure.DataStructure.Columns, queryParameters);
                }

                // Counted after filtering but before paging, so callers get the total of matching
                // rows; e.g. 120 matches with pages of 20 still report 120.
                var rowCount = dataTable.Rows.Count;

                dataTable =
                    BaseConnectorHelper.ApplyPaging(dataTable, pageIndex,
                        pageAmount);

                var jsonReturnData = JsonConvert.SerializeObject(dataTable);

                return Task.FromResult(new GetDataResult(GetDataResultCode.Success,
                    dataTable,
                    jsonReturnData, rowCount));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                return Task.FromResult(new GetDataResult(GetDataResultCode.Failure, null, ex.Message));
            }
        }

        /// <summary>
        /// Copies every source row into the structure's default table, mapping each column's
        /// OriginalName to the target column "col_" plus its Id. Named columns the source lacks are
        /// skipped and keep the new row's default. Example: a column with Id 7 and OriginalName
        /// oWaiting receives each queue's oWaiting value in col_7.
        /// </summary>
        private DataTable CreateAndFillDataTable(ConnectorDataStructureDTO connectorDataStructure, DataTable originalDataTable)
        {
            var dataTable = BaseConnectorHelper.GetDefaultTable(connectorDataStructure);
            foreach (DataRow row in originalDataTable.Rows)
            {
                var newRow = dataTable.NewRow();
                foreach (var column in connectorDataStructure.DataStructure.Columns)
                {
                    if (!originalDataTable.Columns.Contains(column.OriginalName))
                    {
                        continue;
                    }
                
                    newRow["col_" + column.Id.ToString()] = row[column.OriginalName];
                }
                
                dataTable.Rows.Add(newRow);
            }
            return dataTable;
        }

        private async Task ConnectorSetup(Dictionary<string, object> properties)
        {
            _apiServerUrl = ((string)properties["authorizationUrl"])
                .Replace("https://login.", "")
                .Replace("/oauth/token", "");

            // The queue list has to be loaded first: table seeding and the websocket topic list
            // are both built from it.
            queues = await _genesysApiCalls.GetQueues(_apiServerUrl, properties);
            _genesysConnectorDataTables.AddQueuesToDataTables(queues);
            
            await GetUserAvailableIdList();
            
            await CreateWebsockets();
            
            StartHistoricDataTask(properties);
        }

        private void StartHistoricDataTask(Dictionary<string, object> properties)
        {
            // Any earlier token source is cancelled, which ends its loop, and replaced, so each
            // setup runs one polling loop with a fresh token.
            cts.Cancel();
            cts.Dispose();
            cts = new CancellationTokenSource();
            var token = cts.Token;
            
            // Started and not awaited, so setup returns while polling continues on the default
            // scheduler.
            Task.Factory.StartNew(async () =>
            {
               await UpdateDataLoopAsync(properties, token);
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private async Task UpdateDataLoopAsync(Dictionary<string, object> properties, CancellationToken token)
        {
            // Steps run in order on each pass: queue reconciliation first, so later steps see the
            // current queue set.
            while (!token.IsCancellationRequested)
            {
                await CheckNewQueues(properties);
                
                _genesysConnectorDataTables.UpdateLongestWaitingInRealtimeQueueDataTable();
                await CheckWebsocketExpiration();
                CheckNewStatus();
                
                var historicQueueResponse = await _genesysApiCalls.GetHistoricQueueData(_apiServerUrl);
                // A failed or empty historic response leaves the table as it is until the next
                // pass.
                if (historicQueueResponse != null && historicQueueResponse.Results != null)
                    _genesysConnectorDataTables.UpdateHistoricQueueData(historicQueueResponse);
                    
                // The delay is not tied to the token, so a cancellation is seen at the loop check
                // after the pause ends.
                await Task.Delay(3000);
            }
        }

        private void CheckNewStatus()
        {
            // Runs at most once a minute; the deadline is only moved after a completed refresh.
            if (DateTime.Compare(DateTime.Now, lastStatusCheckTime) <= 0) return;
            
            var availableUserIdList = GetUserAvailableIdList().Result;
            foreach (var availableUserId in availableUserIdList)
            {
                if (!userActiveIdList.Contains(availableUserId))
                {
                    userActiveIdList.Add(availableUserId);
                }
            }
                
            lastStatusCheckTime = DateTime.Now.AddMinutes(1);
        }

        private async Task CheckNewQueues(Dictionary<string, object> properties)
        {
            // Skips until the hourly deadline unless the queue list is empty, in which case the
            // list is fetched again on every pass.
            if (DateTime.Compare(DateTime.Now, lastQueueCheckTime) <= 0 && queues.Count != 0) return;
            
            var newQueues = await _genesysApiCalls.GetQueues(_apiServerUrl, properties);
            // A failed fetch keeps the current list and leaves the deadline unchanged, so the next
            // pass tries again.
            if(newQueues == null) return;
                            
            var newQueueIds = newQueues.Select(x => x.Id).ToList();
            var oldQueueIds = queues.Select(x => x.Id);

            // Example: old ids {A, B} and new ids {B, C} give added {C}; queues then holds A, B,
            // C.
            var addedQueueIds = newQueueIds.Except(oldQueueIds).ToList();
                            
            var addedQueues = newQueues.Where(x => addedQueueIds.Contains(x.Id)).ToList();
            queues.AddRange(addedQueues);

            var removedQueueIds = oldQueueIds.Except(newQueueIds).ToList();
            // Looked up in queues before it is replaced, so removed queue objects are still found;
            // in the example this yields A.
            var removedQueues = queues.Where(x => removedQueueIds.Contains(x.Id)).ToList();

            queues = newQueues;

            // On any change the tables are reseeded from the new list, which zeroes all metrics
            // until the next updates. Topics are then removed from the channels, and the full
            // topic list is subscribed again.
            if (addedQueues.Any() || removedQueues.Any())
            {
                _genesysConnectorDataTables.AddQueuesToDataTables(queues);

                await _genesysApiCalls.RemoveTopicsFromWebSocket(webSocketInfoList, _apiServerUrl);

                _genesysConnectorDataTables.RemoveQueuesFromDataTables(removedQueues);

                var topicList = GenesysConnectorHelper.GetTopicList(queues);
                await AddQueueTopics(topicList);
            }
                            
            // The hourly deadline is moved even when nothing changed.
            lastQueueCheckTime = DateTime.Now.AddHours(1);
        }

        /// <summary>
        /// Rebuilds every socket when no channel exists or the channel count differs from the
        /// manager's socket count. Otherwise only the first channel's expiry is checked, because
        /// all channels are created in one batch. Returns CreateWebsockets' result, or true when
        /// nothing was needed.
        /// </summary>
        private async Task<bool> CheckWebsocketExpiration()
        {
            if (webSocketInfoList.Count == 0 || webSocketInfoList.Count != webSocketManager.WebSockets.Count)
            {
                return await CreateWebsockets();
            }

            if (webSocketInfoList[0].IsExpired)
            {
                foreach (var webSocket in webSocketManager.WebSockets)
                {
                    webSocket.Close();
                }
                
                return await CreateWebsockets();
            }

            return true;
        }

        /// <summary>
        /// Starts a fresh channel list, requests one channel per topic group, subscribes the
        /// topics, and only then has the manager open clients for those channels. Returns false
        /// when a channel request or client creation fails.
        /// </summary>
        private async Task<bool> CreateWebsockets()
        {
            webSocketInfoList = new List<GenesysWebSocketInfo>();

            var topicList = GenesysConnectorHelper.GetTopicList(queues);

            if (!await CreateWebSocketConnections(topicList)) return false;

            await AddQueueTopics(topicList);
            
            
            if (!webSocketManager.CreateWebSocketClients(webSocketInfoList))
            {
                Logger.LogError("{ConnectorType} {ConnectorId} - Error while creating websockets", ConnectorData.Type, Id);
                return false;
            }
            
            Logger.LogDebug("{ConnectorType} {ConnectorId} - Created websockets", ConnectorData.Type, Id);
            return true;
        }

        /// <summary>
        /// One channel is requested per inner topic list, e.g. three topic groups make three
        /// requests; the first null answer stops it with the list partly filled.
        /// </summary>
        private async Task<bool> CreateWebSocketConnections(List<List<Dictionary<string,object>>> topicList)
        {
            for (int i = 0; i < topicList.Count; i++)
            {
                var websocketInfo = await _genesysApiCalls.GetWebSocketConnectionInfo(_apiServerUrl);
                if (websocketInfo == null)
                {
                    return false;
                }
                            
                webSocketInfoList.Add(websocketInfo);
            }

            return true;
        }

        /// <summary>
        /// AddTopicsToWebSocket is called once per channel, and every call receives the full
        /// channel and topic lists.
        /// </summary>
        private async Task AddQueueTopics(List<List<Dictionary<string, object>>> topicList)
        {
            for (int websocketIndex = 0; websocketIndex < webSocketInfoList.Count; websocketIndex++)
            {
                await _genesysApiCalls.AddTopicsToWebSocket(webSocketInfoList, topicList, _apiServerUrl);
            }
        }

        /// <summary>
        /// Cancels the polling loop before closing sockets and the base connection.
        /// </summary>
        public override void Close()
        {
            cts.Cancel();
            foreach (var webSocket in webSocketManager.WebSockets)
            {
                webSocket.Close();
            }
            base.Close();
        }

        /// <summary>
        /// Returns the ids mapped to AVAILABLE in the queue observation data, or an empty list when
        /// the mappings or that entry are absent.
        /// </summary>
        private async Task<List<string>> GetUserAvailableIdList()
        {
            var observationData = await _genesysApiCalls.GetQueuesObservationData(_apiServerUrl, genesysQueueResponse);
            if (observationData.systemToOrganizationMappings == null) return new List<string>();

            return observationData.systemToOrganizationMappings.AVAILABLE ?? new List<string>();
        }
    }
}
