/*
 * Serves telephony data to the shared connector pipeline by category. GetData reads the requested
 * structure's "category" property and calls the matching REST route under the configured baseUrl,
 * sending the token header. It then takes the row list out of the typed wrapper and hands it to
 * the shared helpers in a fixed order: fill, filter, count, page, serialize. Connect makes no
 * request and only reports success. The daily queue statistics category combines two requests, so
 * queues without statistics still appear, as zero rows.
 */
using System.Data;
using BraroLio.Connectors.UnivergeBlue.DataModels;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Connectors.Rest;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models.DTOs;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace BraroLio.Connectors.UnivergeBlue;

public class UnivergeBlue : RestConnector
{
    public UnivergeBlue(ConnectorDTO connector, ILogger<BaseConnector> logger, IMemoryCache cache,
        IBaseConnectorHelper baseConnectorHelper) : base(connector, logger, cache, baseConnectorHelper)
    {
    }

    /// <summary>
    /// No token or URL check happens here; bad settings surface only when GetData's requests run.
    /// </summary>
    protected override Task<ConnectResult> Connect(Dictionary<string, dynamic> properties)
    {
        Logger.LogInformation("{ConnectorType} {ConnectorId} - Started", ConnectorData.Type, Id);
        return Task.FromResult(new ConnectResult
        {
            Connected = true
        });
    }

    public override async Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure,
        List<QueryParameterDTO>? queryParameters = null, int? pageIndex = null, int? pageAmount = null,
        List<string>? orderBy = null)
    {
        // Create the default table structure
        var dataTable = BaseConnectorHelper.GetDefaultTable(connectorDataStructure);

        // Empty response
        var responseData = new List<Dictionary<string, dynamic>>();

        // Handle extra headers
        var extraHeaders = new Dictionary<string, string>
        {
            { "Content-Type", "application/json" },
            { "token", ConnectorData.Properties["token"] }
        };

        // Only JsonException is caught, so other failures from the requests or from property
        // lookups propagate to the caller instead of becoming a Failure result.
        try
        {
            // A string switch compares ordinally, so the category must match a case label exactly,
            // including case.
            var category = (string)connectorDataStructure.Properties["category"];
            switch (category)
            {
                // The listing route returns a bare JSON array, so it is fetched straight into a
                // list with no wrapper class.
                case "UnivergeBlue.queue":
                    var objectQueueInformation =
                        await FetchObject<List<Dictionary<string, dynamic>>>(
                            $"{ConnectorData.Properties["baseUrl"]}/API/v2/listings/queues", extraHeaders);
                    responseData = objectQueueInformation.Response;
                    break;
                case "UnivergeBlue.queueStatus":
                    var objectUnivergeBlueQueueStatus =
                        await FetchObject<QueueStateResponse>(
                            $"{ConnectorData.Properties["baseUrl"]}/API/v2/realtime/status/queues", extraHeaders);
                    // Wrapped routes nest the rows under a named key, which is read here; a null
                    // list is caught later by the empty-data check.
                    responseData = objectUnivergeBlueQueueStatus.Response.QueueStatus;
                    break;
                case "UnivergeBlue.queueGlobalStatistics":
                    var objectUnivergeBlueQueueGlobalStatistics = 
                        await FetchObject<QueueStateGlobalResponse>(
                            $"{ConnectorData.Properties["baseUrl"]}/API/v2/realtime/statistics/global", extraHeaders);
                    responseData = objectUnivergeBlueQueueGlobalStatistics.Response.GlobalStatistics;
                    break;
                case "UnivergeBlue.queueDailyStatistics":
                    var queueDailyStatistics =
                        await FetchObject<QueueDailyStatisticsResponse>(
                            $"{ConnectorData.Properties["baseUrl"]}/API/v2/realtime/statistics/queues", extraHeaders);
                    // The daily statistics cover only queues that have activity, so the queue
                    // listing is fetched next to fill in the missing queues.
                    responseData = queueDailyStatistics.Response.QueueStatistics;
                    
                    //Get queue list
                    var queues =
                        await FetchObject<List<Dictionary<string, dynamic>>>(
                            $"{ConnectorData.Properties["baseUrl"]}/API/v2/listings/queues", extraHeaders);

                    //Get queues from the queuestatistics-response
                    var queuenames = responseData.Select(x => x["QueueName"].ToString());

                    //Loop through the queues to see if they exist in the queueStatistics response
                    foreach (var queue in queues.Response)
                    {
                        // queuenames is a deferred query over responseData, and responseData also
                        // receives the additions below; each Contains sees earlier additions, so a
                        // name repeated in the listing is added once. Example: statistics hold A,
                        // listing has A, B, B, and only one B row results. A statistics row
                        // without "QueueName" throws KeyNotFoundException.
                        if (!queuenames.Contains<object>((object)queue["Name"])) //If it doesn't exist, build the object
                        {
                            // Every metric is the int 0, so an idle queue yields a row of zeros
                            // rather than no row; QueueName takes the listing's Name, which is the
                            // value later Contains checks compare.
                            var emptyqueue = new Dictionary<string, object>
                            {
                                { "QueueName", queue["Name"] },
                                { "TotalCallsQueued", 0 },
                                { "TotalCallsTransferred", 0 },
                                { "TotalCallsAbandoned", 0 },
                                { "MinQueueWaitingTime", 0 },
                                { "MaxQueueWaitingTime", 0 },
                                { "AvgQueueWaitingTime", 0 },
                                { "MinTalkingTime", 0 },
                                { "MaxTalkingTime", 0 },
                                { "AvgTalkingTime", 0 },
                                { "ServiceLevel", 0 },
                                { "TotalVoicemails", 0 },
                                { "AnswerRate", 0 },
                                { "AbandonRate", 0 },
                                { "CallbacksRegistered", 0 },
                                { "CallbacksAnswered", 0 },
                                { "CallbacksNotAnswered", 0 },
                                { "CallbacksWaiting", 0 }
                            };
                            responseData.Add(emptyqueue);//add the empty queue to the responsedata
                        }
                    }
                    break;
                case "UnivergeBlue.agentStatus":
                    // This category uses a v1 route, while every other category here uses v2.
                    var agentStatus = await FetchObject<AgentStateResponse>(
                        $"{ConnectorData.Properties["baseUrl"]}/API/v1/realtime/status/agents", extraHeaders);
                    responseData = agentStatus.Response.AgentStatus;
                    break;
                case "UnivergeBlue.ivrStatistics":
                    var ivrStatistics =
                        await FetchObject<IvrStatsResponse>(
                            $"{ConnectorData.Properties["baseUrl"]}/API/v2/realtime/statistics/ivrs", extraHeaders);
                    responseData = ivrStatistics.Response.IvrStatistics;
                    break;
                default:
                    // No request is made for an unknown category, and the Failure result carries
                    // no message, only the log entry.
                    Logger.LogError("{ConnectorType} {ConnectorId} - Category does not exist", ConnectorData.Type, Id);
                    return new GetDataResult(GetDataResultCode.Failure);
            }
        }
        catch (JsonException ex)
        {
            var endMessage = $"{ConnectorData.Type} {ConnectorData.Id} - Data retrieval failed with the following error: {ex.Message}";
            Logger.LogError(ex, endMessage);
            // The same text is both logged and returned, so the caller sees why the JSON could not
            // be read.
            return new GetDataResult(GetDataResultCode.Failure, null, endMessage);
        }

        // check if we have data before starting the process
        if (responseData is not { Count: > 0 })
        {
            // Both a null list and an empty one land here, such as a wrapper whose key was absent.
            return new GetDataResult(GetDataResultCode.Failure, null,
                $"{ConnectorData.Type} {ConnectorData.Id} - No data retrieved");
        }

        // Fill datatable
        var filledDataTable = RestConnectorHelper.FillDataTable(responseData, connectorDataStructure, dataTable);

        // Apply filtering if there are any filters added
        if (queryParameters != null)
        {
            // Filtering runs for any non-null parameter list, including an empty one.
            filledDataTable =
                BaseConnectorHelper.FilterData(filledDataTable, connectorDataStructure.DataStructure.Columns, queryParameters);
        }

        // Set amount of available entries
        var availableEntries = filledDataTable.Rows.Count;

        // Apply pagination if there is any added
        filledDataTable = BaseConnectorHelper.ApplyPaging(filledDataTable, pageIndex, pageAmount);

        // Create JSON if we only receive a datatable
        var endData = JsonConvert.SerializeObject(filledDataTable);

        // availableEntries was counted after filtering but before ApplyPaging, so it gives all
        // matching rows: with 40 matches it stays 40 whatever page is returned.
        return new GetDataResult(GetDataResultCode.Success, filledDataTable, endData, availableEntries);
    }
}
