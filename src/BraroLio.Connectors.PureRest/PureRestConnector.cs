/*
 * Connects to a REST source and reads one JSON object from it into a table. Connect builds an API
 * token through GetNewToken. For the oauth2 authentication type, GetNewToken checks the required
 * properties, creates or refreshes an access token against the host and stamps its expiry. Connect
 * then hands the token to the base class through SetApiToken. GetData sends a GET to the
 * structure's requestUrl, deserializes the reply as one key-value object and maps it into the
 * structure's default table, then optionally filters and pages it.
 */
using BraroLio.Shared;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Connectors.Rest;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models.DTOs;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Data;
using System.Net;

namespace BraroLio.Connectors.PureRest
{
    public class PureRestConnector : RestConnector
    {
        public PureRestConnector(ConnectorDTO connector, ILogger<BaseConnector> logger, IMemoryCache cache, IBaseConnectorHelper baseConnectorHelper)
            : base(connector, logger, cache, baseConnectorHelper)
        {
        }

        /// <summary>
        /// Any exception from token creation, including a non-numeric expiry, is caught here,
        /// logged and returned as Connected = false with the message. A token left empty because
        /// properties are missing still produces Connected = true.
        /// </summary>
        protected override async Task<ConnectResult> Connect(Dictionary<string, object> properties)
        {
            try
            {
                var token = new ApiToken();

                token = await GetNewToken(token, properties);

                SetApiToken(token);

                Logger.LogInformation("{ConnectorType} {ConnectorId} - Started", ConnectorData.Type, Id);

                return new ConnectResult() { Connected = true };
            }
            catch (Exception ex)
            {
                string message = $"{ConnectorData.Type} {ConnectorData.Id} - Following error occured while connecting: {ex.Message}";
                Logger.LogError(ex, message);
                return new ConnectResult() { Connected = false, ErrorMessage = message };
            }
        }

        /// <summary>
        /// Returns an empty token when authenticationType is absent or the oauth2 or host
        /// properties are incomplete. For any authentication type other than oauth2 it returns the
        /// passed-in token unchanged.
        /// </summary>
        private async Task<ApiToken> GetNewToken(ApiToken token, Dictionary<string, object> properties)
        {
            if (!properties.ContainsKey("authenticationType"))
            {
                return new ApiToken();
            }

            switch ((string)properties["authenticationType"])
            {
                case "oauth2":
                    List<string> additionalProperties = new List<string> { "host" };
                    if (!RestConnectorHelper.ContainsAllNeededOAuth2Properties(properties))
                    {
                        return new ApiToken();
                    }
                    if (!RestConnectorHelper.ContainsAllAdditionalProperties(properties, additionalProperties))
                    {
                        return new ApiToken();
                    }
                    string host = $"{properties["host"]}";

                    // You have the required paramaters in order to execute an OAuth2 Authorization
                    if (token.RefreshToken == null || token.RefreshToken == "")
                    {
                        // With no refresh token a new access token is requested; otherwise the
                        // refresh flow is used against the same host.
                        token = await CreateOAuth2Accesstoken(properties, host);
                    }
                    else
                    {
                        token = await RefreshOAuth2AccessToken(properties, host);
                    }

                    // Verify response and set the needed values to the apiToken object
                    if (token.ExpiresIn == "" || token.ExpiresIn == null)
                    {
                        return new ApiToken();
                    }
                    else
                    {
                        // ExpiresIn holds a count of seconds as text: "3600" gives an expiry one
                        // hour after now in UTC. int.Parse throws on any other text, and Connect
                        // catches that.
                        token.ExpireDate = DateTime.UtcNow.AddSeconds(int.Parse(token.ExpiresIn));
                    }
                    break;
                default:
                    break;
            }
            return token;
        }

        public override async Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure, List<QueryParameterDTO>? queryParameters = null, int? pageIndex = null, int? pageAmount = null, List<string>? orderBy = null)
        {
            DataTable dataTable = BaseConnectorHelper.GetDefaultTable(connectorDataStructure);

            var properties = connectorDataStructure.Properties;
            string requestUrl = (string)properties["requestUrl"];

            if (requestUrl.IsNullOrEmpty() || requestUrl == null)
            {
                return new GetDataResult(GetDataResultCode.Failure, null, $"{ConnectorData.Type} {ConnectorData.Id} - No request URL provided");
            }

            string data = await GetRequest(requestUrl);

            if (data.IsNullOrEmpty())
            {
                return new GetDataResult(GetDataResultCode.Failure, null, $"{ConnectorData.Type} {ConnectorData.Id} - JSON response data is null or empty");
            }

            // The response is read as a single JSON object whose keys and values are handed to
            // FillDataTable as the row data.
            var dataRow = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);

            if (dataRow == null)
            {
                return new GetDataResult(GetDataResultCode.Failure, null, $"{ConnectorData.Type} {ConnectorData.Id} - No data retrieved");
            }

            dataTable = RestConnectorHelper.FillDataTable(dataRow, connectorDataStructure, dataTable);


            // Filtering runs only when query parameters are given; with null the mapped table
            // passes through unfiltered.
            if (queryParameters != null)
            {
                // filter data
                dataTable = BaseConnectorHelper.FilterData(dataTable, connectorDataStructure.DataStructure.Columns, queryParameters);
            }

            // Counted after filtering but before paging, so the result reports the full filtered
            // size next to the single page it returns.
            int totalRows = dataTable.Rows.Count;

            var previewTable = BaseConnectorHelper.ApplyPaging(dataTable, pageIndex, pageAmount);


            // The page is returned both as a DataTable and as its JSON serialization, with the
            // pre-paging row count.
            return new GetDataResult(GetDataResultCode.Success, previewTable, JsonConvert.SerializeObject(previewTable), totalRows);
        }
    }
}
