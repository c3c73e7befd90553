/*
 * Reads queue and agent data from a host over REST and turns it into tables. Connect checks that
 * the OAuth2 and "host" properties are present. It then requests a token from the host's
 * /authorizationserver/token endpoint, stamps the token's UTC expiry and stores it with
 * SetApiToken. GetData picks one of three endpoints by the structure's "category" property and
 * deserializes the reply into MiccJsonResponse. It takes the embedded items, fills a DataTable
 * through RestConnectorHelper, optionally filters it, counts the rows, pages them and returns
 * them. GetData builds its URLs from ConnectorData.Properties["host"], not from the dictionary
 * passed to Connect.
 */
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Connectors.Rest;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using BraroLio.Shared.Models.DTOs;
using Newtonsoft.Json;
using BraroLio.Connectors.Micc.DataModels;

namespace BraroLio.Connectors.Micc
{
    public class MiccConnector : RestConnector
    {
        public MiccConnector(ConnectorDTO connector, ILogger<BaseConnector> logger, IMemoryCache cache, IBaseConnectorHelper baseConnectorHelper)
        : base(connector, logger, cache, baseConnectorHelper)
        {

        }
        /// <summary>
        /// Failures are returned as a ConnectResult with Connected false and a message: missing
        /// properties, missing expiry, or any exception. SetApiToken is reached only on the success
        /// path.
        /// </summary>
        protected override async Task<ConnectResult> Connect(Dictionary<string, object> properties)
        {
            try
            {
                // "host" is the only key required beyond the OAuth2 set, and it also forms the
                // base of the token URL below.
                List<string> additionalNeededProperties = new List<string>()
                {
                    "host"
                };
                // The OAuth2 check runs first, so when both groups are incomplete only the OAuth2
                // message is returned.
                if (!RestConnectorHelper.ContainsAllNeededOAuth2Properties(properties))
                {
                    return new ConnectResult()
                    {
                        Connected = false,
                        ErrorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - OAuth2 Properties missing"
                    };
                }
                if (!RestConnectorHelper.ContainsAllAdditionalProperties(properties, additionalNeededProperties))
                {
                    return new ConnectResult()
                    {
                        Connected = false,
                        ErrorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - Host property missing"
                    };

                }
                string url = $"{properties["host"]}/authorizationserver/token";
                var token = await CreateOAuth2Accesstoken(properties, url);

                // A token with no expiry cannot get an ExpireDate, so the connection is refused
                // instead of storing it.
                if (token.ExpiresIn == "" || token.ExpiresIn == null)
                {
                    return new ConnectResult()
                    {
                        Connected = false,
                        ErrorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - No expiration data retrieved"
                    };
                }

                // ExpiresIn holds seconds as text, e.g. "3600" gives an expiry one hour from now
                // in UTC; a non-numeric value throws and is reported through the catch
                // below.
                token.ExpireDate = DateTime.UtcNow.AddSeconds(int.Parse(token.ExpiresIn));

                // This runs only after ExpireDate has been set, so the stored token always carries
                // its expiry.
                SetApiToken(token);

                Logger.LogInformation(
                    "{ConnectorType} {ConnectorId} - Started",
                    ConnectorData.Type, Id
                );

                return new ConnectResult()
                {
                    Connected = true
                };
            }
            catch (Exception ex)
            {
                // This catches errors from the token request as well as int.Parse failures on
                // ExpiresIn.
                Logger.LogError(ex, ex.Message);
                return new ConnectResult()
                {
                    Connected = false,
                    ErrorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - {ex.Message}"
                };
            }
        }
        public override async Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure, List<QueryParameterDTO>? queryParameters = null, int? pageIndex = null, int? pageAmount = null, List<string>? orderBy = null)
        {           

            // The default table is resolved before any request and is used later by FillDataTable.
            var defaultTable = BaseConnectorHelper.GetDefaultTable(connectorDataStructure);
            var items = new List<Dictionary<string, object>>();

            try
            {
                // A missing "category" key throws out of the method, because only JsonException is
                // caught below.
                switch (connectorDataStructure.Properties["category"])
                {
                    case "Micc.queue":
                        {
                            // The empty dictionary passes no extra arguments to the request. Each
                            // case differs only in the path it calls.
                            var fetchResult = await FetchObject<MiccJsonResponse>(
                                $"{ConnectorData.Properties["host"]}/miccsdk/api/v1/queues/",
                                new Dictionary<string, string>()
                            );
                            items = fetchResult.Response.Embedded.Items;
                        }
                        break;
                    case "Micc.queueState":
                        {
                            var fetchResult = await FetchObject<MiccJsonResponse>(
                                $"{ConnectorData.Properties["host"]}/miccsdk/api/v1/queues/state",
                                new Dictionary<string, string>()
                            );
                            items = fetchResult.Response.Embedded.Items;
                        }
                        break;
                    case "Micc.agentState":
                        {
                            var fetchResult = await FetchObject<MiccJsonResponse>(
                                $"{ConnectorData.Properties["host"]}/miccsdk/api/v1/agents/states",
                                new Dictionary<string, string>()
                            );
                            items = fetchResult.Response.Embedded.Items;
                        }
                        break;
                    // An unknown category fails without sending any request.
                    default:
                        var msg = $"{ConnectorData.Type} {ConnectorData.Id} - Category does not exist";
                        Logger.LogError(msg);
                        return new GetDataResult(
                            GetDataResultCode.Failure,
                            message: msg);
                }
            }
            catch (JsonException ex)
            {
                // Only JSON errors become a Failure result here. Other exceptions propagate to the
                // caller.
                string msg = $"{ConnectorData.Type} {ConnectorData.Id} - Following error occured while retrieving data: {ex.Message}";
                Logger.LogError(ex, msg);
                return new GetDataResult(GetDataResultCode.Failure, message: msg);
            }

            // A null or empty list gives a Failure result, so an endpoint with zero records is
            // reported as an error rather than as an empty table.
            if (items == null || items.Count == 0)
            {

                return new GetDataResult(GetDataResultCode.Failure, message: $"{ConnectorData.Type} {ConnectorData.Id} - No data retrieved");

            }

            var dt = RestConnectorHelper.FillDataTable(items, connectorDataStructure, defaultTable);

            if (queryParameters != null)
            {
                 // Filtering happens before counting, so totalRecords reflects the filtered set.
                 dt = BaseConnectorHelper.FilterData(dt, connectorDataStructure.DataStructure.Columns, queryParameters);
            }

            // This counts after filtering but before paging. For example, 120 rows filtered to 45
            // with a page size of 10 give a 10-row table and a total of 45.
            var totalRecords = dt.Rows.Count;

            // Apply paging
            dt = BaseConnectorHelper.ApplyPaging(dt, pageIndex, pageAmount);

            // The message field carries the paged table serialized as JSON, alongside the table
            // itself.
            return new GetDataResult(
                                GetDataResultCode.Success,
                                dt,
                                message: JsonConvert.SerializeObject(dt),
                                totalAvailableRecords: totalRecords);
        }
    }
}
