/*
 * Builds and sends the connector's Genesys REST requests and turns the JSON replies into
 * data-model objects. The HTTP work itself is done by three delegates passed in at construction,
 * for GET, POST and DELETE. Every URL is formed by putting "api." in front of the server address
 * the caller supplies. Queue data flows as follows: GetQueues lists the queues, and
 * GetQueuesObservationData then sends those queues in batches to the observations query and merges
 * the available-agent results. Notification channels are created by GetWebSocketConnectionInfo and
 * then get topics added or removed per channel. Most methods catch errors, log only the message,
 * and return null, an empty model, or nothing.
 */
using BraroLio.Connectors.Genesys.DataModels;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace BraroLio.Connectors.Genesys
{
    public class GenesysApiCalls
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(GenesysConnectorHelper));
        /// <summary>
        /// Request delegates. Each takes a URL and a header dictionary, for which every call here
        /// passes null, and returns the response body. The POST and DELETE delegates also take a
        /// body object.
        /// </summary>
        private readonly Func<string, Dictionary<string, string>, Task<string>> GetRequest;
        private readonly Func<string, Dictionary<string, string>, object, Task<string>> PostRequest;
        private readonly Func<string, Dictionary<string, string>, object, Task<string>> DeleteRequest;

        /// <summary>
        /// Largest number of queues placed in one observation query. Each queue adds one filter
        /// clause, so this caps the clauses per request.
        /// </summary>
        private int predicatesLimit = 48;
        public GenesysApiCalls(Func<string, Dictionary<string, string>, Task<string>> GetRequest,
                              Func<string, Dictionary<string, string>, object, Task<string>> PostRequest,
                              Func<string, Dictionary<string, string>, object, Task<string>> DeleteRequest)
        {
            this.GetRequest = GetRequest;
            this.PostRequest = PostRequest;
            this.DeleteRequest = DeleteRequest;
        }

        /// <summary>
        /// Genesys API call to get queues.
        /// </summary>
        public async Task<List<GenesysQueue>> GetQueues(string apiServerUrl, Dictionary<string, object> properties)
        {
            // Sends a single request sized by the "PageSize" property. If that key is missing, the
            // dictionary lookup throws, and nothing in this method catches it.
            var response = await GetRequest($"https://api.{apiServerUrl}/api/v2/routing/queues?pageSize={properties["PageSize"]}", null);
            var genesysQueueResponse = JsonConvert.DeserializeObject<GenesysQueueResponse>(response);

            // When the reply has no entity list, an empty list is returned, so callers never
            // receive a null list from this check.
            if (genesysQueueResponse.Entities == null)
            {
                return new List<GenesysQueue>();
            }

            return genesysQueueResponse.Entities;
        }

        /// <summary>
        /// Genesys API call to get historic queue data.
        /// </summary>
        /// <returns>Historic queue data.</returns>
        public async Task<HistoricQueueJsonModel> GetHistoricQueueData(string apiServerAddress)
        {
            try
            {
                var endpoint = $"https://api.{apiServerAddress}/api/v2/analytics/conversations/aggregates/query";
                // The filter keeps voice media only. Because it has a single predicate, the "or"
                // type has nothing else to combine.
                var queueFilter = new GenesysObservationClause()
                {
                    Type = "or",
                    Predicates = new List<GenesysPredicate>()
                    {
                        new()
                        {
                            Dimension = "mediaType",
                            Value = "voice"
                        }
                    }
                };
                // Grouping by "queueId" asks for one result group per queue rather than a single
                // total.
                var groupBy = new List<string>()
                    {
                        "queueId"
                    };
                var metrics = new List<string>()
                    {
                    "nBlindTransferred",
                    "nConnected",
                    "nConsult",
                    "nConsultTransferred",
                    "nError",
                    "nOffered",
                    "nOutbound",
                    "nOutboundAbandoned",
                    "nOutboundAttempted",
                    "nOutboundConnected",
                    "nOverSla",
                    "nStateTransitionError",
                    "nTransferred",
                    "oExternalMediaCount",
                    "oMediaCount",
                    "oServiceLevel",
                    "oServiceTarget",
                    "tAbandon",
                    "tAcd",
                    "tAcw",
                    "tAgentResponseTime",
                    "tAlert",
                    "tAnswered",
                    "tContacting",
                    "tDialing",
                    "tFlowOut",
                    "tHandle",
                    "tHeld",
                    "tHeldComplete",
                    "tIvr",
                    "tMonitoring",
                    "tNotResponding",
                    "tShortAbandon",
                    "tTalk",
                    "tTalkComplete",
                    "tUserResponseTime",
                    "tVoicemail",
                    "tWait",
                    };
                // The interval string comes from the helper and is placed in the body as text.
                var interval = GenesysConnectorHelper.CreateInterval();
                var body = new Dictionary<string, object>()
                        {
                            {"interval", $"{interval}"},
                            {"groupBy", groupBy},
                            {"metrics", metrics},
                            {"filter", queueFilter}
                        };
                // Any failure, whether in the request or in deserializing its reply, is caught
                // below. The caller then gets null, not an exception.
                var response = await PostRequest(endpoint, null, body);
                return JsonConvert.DeserializeObject<HistoricQueueJsonModel>(response);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Genesys API call to add topic to hooked channel.
        /// </summary>
        public async Task AddTopicsToWebSocket(List<GenesysWebSocketInfo> websocketInfoList, List<List<Dictionary<string, object>>> topicList, string apiServerAddress)
        {
            try
            {
                // Channels are matched to topic lists by position: channel i receives
                // topicList[i]. If topicList is shorter, the out-of-range index is caught and
                // logged. Because the catch sits outside the loop, a failure on one channel skips
                // every channel after it, while channels already handled stay subscribed.
                var websocketIndex = 0;
                while (websocketIndex < websocketInfoList.Count)
                {
                    var endpoint = $"https://api.{apiServerAddress}/api/v2/notifications/channels/{websocketInfoList[websocketIndex].Id}/subscriptions";
                    await PostRequest(endpoint, null, topicList[websocketIndex]);
                    websocketIndex++;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
        /// <summary>
        /// Genesys API call to remove a topic from hooked channel.
        /// </summary>
        public async Task RemoveTopicsFromWebSocket(List<GenesysWebSocketInfo> websocketInfoList, string apiServerAddress)
        {
            try
            {
                // Sends one DELETE with no body to each channel's subscriptions endpoint. As in
                // AddTopicsToWebSocket, the first failure ends the loop.
                var websocketIndex = 0;
                while (websocketIndex < websocketInfoList.Count)
                {
                    var endpoint = $"https://api.{apiServerAddress}/api/v2/notifications/channels/{websocketInfoList[websocketIndex].Id}/subscriptions";
                    await DeleteRequest(endpoint, null, null);
                    websocketIndex++;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
        /// <summary>
        /// API call to create a channel for the new websocket.
        /// </summary>
        /// <returns>Created websocket information.</returns>
        public async Task<GenesysWebSocketInfo> GetWebSocketConnectionInfo(string apiServerAddress)
        {
            try
            {
                var endpoint = $"https://api.{apiServerAddress}/api/v2/notifications/channels";
                // A POST with no body creates the channel, and its reply is read as the new
                // channel's information. On failure, null is returned.
                var response = await PostRequest(endpoint, null, null);
                return JsonConvert.DeserializeObject<GenesysWebSocketInfo>(response);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Genesys API call to get observational data for queues.
        /// </summary>
        public async Task<ObservationJsonModel> GetQueuesObservationData(string apiServerAddress, GenesysQueueResponse genesysQueueResponse)
        {
            try
            {
                var url = $"https://api.{apiServerAddress}/api/v2/analytics/queues/observations/query";
                // Number of batches, rounded up. For example, 100 queues with a limit of 48 gives
                // 100 / 48 ≈ 2.08, which rounds up to 3 batches covering indexes 0–47, 48–95 and
                // 96–99. With no queues the count is 0, so the loop does not run and the empty
                // model is returned. A null entity list throws here and is handled by the outer
                // catch.
                var iterationCount = Math.Ceiling(genesysQueueResponse.Entities.Count / Convert.ToDouble(predicatesLimit));
                // The result starts with an empty AVAILABLE list, so agents from every batch can
                // be merged into it.
                var observationModel = new ObservationJsonModel()
                {
                    systemToOrganizationMappings = new SystemToOrganizationMappings()
                    {
                        AVAILABLE = new()
                    }
                };
                for (var iteration = 0; iteration < iterationCount; iteration++)
                {
                    var queueFilterClauses = new List<GenesysObservationClause>();
                    try
                    {
                        // The batch end is exclusive and is clamped to the queue count, so the
                        // last batch can be shorter than the limit.
                        var batchStart = predicatesLimit * iteration;
                        var batchEnd = predicatesLimit * (iteration + 1);

                        if (batchEnd > genesysQueueResponse.Entities.Count)
                        {
                            batchEnd = genesysQueueResponse.Entities.Count;
                        }
                        for (var queueIndex = batchStart; queueIndex < batchEnd; queueIndex++)
                        {
                            // Each queue gets its own "and" clause, which requires both voice
                            // media and that queue's id. The "or" filter built after the loop
                            // matches any queue in the batch.
                            var queueFilterPredicates = new List<GenesysPredicate>()
                        {
                            new()
                            {
                                Dimension = "mediaType",
                                Value = "voice"
                            },
                            new()
                            {
                                Dimension = "queueId",
                                Value = genesysQueueResponse.Entities[queueIndex].Id
                            }
                        };
                            var queueFilterClause = new GenesysObservationClause()
                            {
                                Type = "and",
                                Predicates = queueFilterPredicates
                            };

                            queueFilterClauses.Add(queueFilterClause);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error while building clauses returns a new, empty model. This
                        // discards agents already merged from earlier batches.
                        _log.Error("GetQueuesObservationData: " + ex.Message);
                        return new ObservationJsonModel();
                    }
                    var queueFilter = new GenesysHistoricQueueFilter();
                    queueFilter.Type = "or";
                    queueFilter.Clauses = queueFilterClauses;

                    // Only the on-queue and off-queue user counts are requested. Of the reply,
                    // this method keeps only the AVAILABLE mapping.
                    var metrics = new List<string>()
                        {
                            "oOnQueueUsers",
                            "oOffQueueUsers"
                        };

                    var body = new Dictionary<string, object>()
                        {
                            {"metrics", metrics},
                            {"filter", queueFilter}
                        };
                    var response = await PostRequest(url, null, body);
                    var observationForEachRequest = JsonConvert.DeserializeObject<ObservationJsonModel>(response);
                    var available = new List<string>();
                    // A reply without mappings adds no agents, and the next batch still runs.
                    if (observationForEachRequest.systemToOrganizationMappings != null && observationForEachRequest.systemToOrganizationMappings.AVAILABLE != null)
                    {
                        available = observationForEachRequest.systemToOrganizationMappings.AVAILABLE;
                    }
                    foreach (var agent in available)
                    {
                        // Skips agents already present, so an agent returned for several batches
                        // appears only once. The list keeps the order in which agents were first
                        // seen.
                        if (!observationModel.systemToOrganizationMappings.AVAILABLE.Contains(agent))
                        {
                            observationModel.systemToOrganizationMappings.AVAILABLE.Add(agent);
                        }
                    }
                }

                return observationModel;
            }
            catch (Exception ex)
            {
                // Request and deserialization failures in any batch are also caught here and give
                // an empty model rather than a partial one.
                _log.Error("GetQueuesObservationData: " + ex.Message);
                return new ObservationJsonModel();
            }
        }


    }
}
