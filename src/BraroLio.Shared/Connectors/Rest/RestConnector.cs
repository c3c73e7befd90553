/*
 * Base for connectors that talk to HTTP APIs through RestSharp. Subclasses supply Connect and
 * GetData and call GetRequest, PostRequest or DeleteRequest. When OAuth2Enabled is set, each of
 * these first runs CheckAccessToken, which reconnects if no token is held or it has expired, and
 * then adds a bearer header from the shared _token. The OAuth2 helpers build form-encoded token
 * requests from the connector properties and return the parsed token without storing it, so
 * callers hand it to SetApiToken. Close drops the token, which forces a fresh connect on the next
 * request.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models.DTOs;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace BraroLio.Shared.Connectors.Rest;

public abstract class RestConnector : BaseConnector
{
    /// <summary>
    /// The current OAuth2 token, shared by all requests; it is null until set and again after
    /// Close.
    /// </summary>
    protected ApiToken? _token;
    protected readonly ConnectorDTO _connector;
    protected RestClient Client;
    protected IRestConnectorHelper RestConnectorHelper;
    /// <summary>
    /// When false, requests skip the token check and send no Authorization header.
    /// </summary>
    protected bool OAuth2Enabled = true;

    protected RestConnector(ConnectorDTO connector, ILogger<BaseConnector> logger, IMemoryCache cache, IBaseConnectorHelper baseConnectorHelper) : base(connector, logger, cache, baseConnectorHelper)
    {
        _connector = connector;
        // The client has no base address, so each request uses the url it is given.
        Client = new RestClient();
        RestConnectorHelper = new RestConnectorHelper(new JsonDataTableHelper(baseConnectorHelper));
    }

    #region Tokens
    protected void SetApiToken(string accessToken, string refreshToken, DateTime expireDate)
    {
        _token = new ApiToken
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpireDate = expireDate
        };
    }

    protected void SetApiToken(ApiToken token)
    {
        _token = token;
    }

    /// <summary>
    /// Only the password and client_credentials grant types add parameters; any other value posts a
    /// request with no grant_type. A missing grantType key, or a value that is not a string,
    /// throws.
    /// </summary>
    protected async Task<ApiToken?> CreateOAuth2Accesstoken(Dictionary<string, object> properties, string tokenUrl)
    {
        Logger.LogDebug("{ConnectorType} {ConnectorId} - Fetching OAuth2 access token", ConnectorData.Type, Id);
        var request = new RestRequest(tokenUrl, Method.Post);
        request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
        if ((string)properties["grantType"]! == "password")
        {
            request.AddParameter("grant_type", "password", ParameterType.GetOrPost);
            request.AddParameter("username", properties["username"]?.ToString(), ParameterType.GetOrPost);
            request.AddParameter("password", properties["password"]?.ToString(), ParameterType.GetOrPost);
        }
        else if ((string)properties["grantType"] == "client_credentials")
        {
            request.AddParameter("grant_type", "client_credentials", ParameterType.GetOrPost);
            request.AddParameter("client_id", properties["clientId"]?.ToString(), ParameterType.GetOrPost);
            request.AddParameter("client_secret", properties["clientSecret"]?.ToString(), ParameterType.GetOrPost);
        }

        var response = await Client.ExecuteAsync(request);
        // The parsed token is returned, not stored; pass it to SetApiToken to use it.
        return JsonConvert.DeserializeObject<ApiToken>(response.Content!);
    }


    /// <summary>
    /// Requires _token to be set, because its refresh token is sent; the grant's credentials are
    /// sent alongside it.
    /// </summary>
    protected async Task<ApiToken?> RefreshOAuth2AccessToken(Dictionary<string, object> properties, string tokenUrl)
    {
        Logger.LogDebug("{ConnectorType} {ConnectorId} - Refreshing OAuth2 access token", ConnectorData.Type, Id);
        var request = new RestRequest(tokenUrl, Method.Post);
        request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
        request.AddParameter("grant_type", "refresh_token", ParameterType.GetOrPost);
        request.AddParameter("refresh_token", _token.RefreshToken, ParameterType.GetOrPost);
        if ((string)properties["grantType"]! == "password")
        {
            request.AddParameter("username", properties["username"]?.ToString(), ParameterType.GetOrPost);
            request.AddParameter("password", properties["password"]?.ToString(), ParameterType.GetOrPost);
        }
        else if ((string)properties["grantType"]! == "client_credentials")
        {
            request.AddParameter("client_id", properties["clientId"]?.ToString(), ParameterType.GetOrPost);
            request.AddParameter("client_secret", properties["clientSecret"]?.ToString(), ParameterType.GetOrPost);
        }

        var response = await Client.ExecuteAsync(request);
        return JsonConvert.DeserializeObject<ApiToken>(response.Content!);
    }
    #endregion
    /// <summary>
    /// Returns the response body, or an empty string when the token check fails or the call throws;
    /// the exception is logged, not rethrown.
    /// </summary>
    protected async Task<string> GetRequest(string url, Dictionary<string, string>? extraHeaders = null)
    {
        Logger.LogDebug("{ConnectorType} {ConnectorId} - Fetching data at {URL}", ConnectorData.Type, Id, url);
        try
        {
            var request = new RestRequest(url, Method.Get);
            // If the token check fails, the request is never sent.
            if (OAuth2Enabled)
            {
                var connectResult = await CheckAccessToken();
                if (!connectResult.Connected)
                {
                    Logger.LogDebug("{ConnectorType} {ConnectorId} - Access token is invalid", ConnectorData.Type, Id);
                    return string.Empty;
                }
                request  = AddTokenHeader(request);
            }

             request = AddExtraHeaders(request, extraHeaders);
            var response = await Client.ExecuteAsync(request);
            // The body is returned whatever the HTTP status, so error responses come back as
            // ordinary content.
            return response.Content!;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "{ConnectorType} {ConnectorId} - Error while fetching data", ConnectorData.Type, Id);
            return string.Empty;
        }
    }

    public async Task<FetchResponse<T>> FetchObject<T>(string url, Dictionary<string, string>? extraHeaders = null)
    {
        var rawJson = await GetRequest(url, extraHeaders);
        // An empty body cannot be told apart from a failed request, so it is reported as a
        // Newtonsoft JsonException naming the url.
        if (rawJson == string.Empty)
        {
            throw new JsonException("Error fetching at: " + url);
        }
        var response = JsonConvert.DeserializeObject<T>(rawJson);
        return new FetchResponse<T>
        {
            Response = response,
            RawJson = rawJson
        };
    }

    /// <summary>
    /// Returns both the parsed value and the raw JSON it came from.
    /// </summary>
    public struct FetchResponse<T>
    {
        public T Response { get; set; }
        public string RawJson { get; set; }
    }

    protected async Task<string> PostRequest(string url, Dictionary<string, string>? extraHeaders = null, object? postData = null)
    {
        try
        {
            var response = await GetPostResponse(url, extraHeaders, postData);
            // if response is null, we have an OAuth2 Connect Error, so we return an empty string.
            if (response == null)
            {
                return "";
            }
            return response.Content!;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "{ConnectorType} {ConnectorId} - Error while posting data", ConnectorData.Type, Id);
            return "";
        }
    }

    private async Task<RestResponse> GetPostResponse(string url, Dictionary<string, string>? extraHeaders = null, object? postData = null)
    {
        Logger.LogDebug("{ConnectorType} {ConnectorId} - Posting data at {URL}", ConnectorData.Type, Id, url);
        var request = new RestRequest(url, Method.Post);
        // Posts and deletes wait up to sixty seconds; GetRequest sets no timeout of its own.
        request.Timeout = TimeSpan.FromSeconds(60);
        if (OAuth2Enabled)
        {
            var connectResult = await CheckAccessToken();
            if (!connectResult.Connected)
            {
                return null;
            }
            request  = AddTokenHeader(request);
        }

        // Extra headers are added after the bearer header, and the body is serialized with
        // Newtonsoft.Json.
        request = AddExtraHeaders(request, extraHeaders);
        request = AddPostData(request, postData);
        return await Client.ExecuteAsync(request);
    }

    /// <summary>
    /// Unlike GetRequest and PostRequest, this has no catch, so exceptions from the call reach the
    /// caller; a failed token check still returns an empty string.
    /// </summary>
    protected async Task<string> DeleteRequest(string url, Dictionary<string, string>? extraHeaders = null, object? postData = null)
    {
        Logger.LogDebug("{ConnectorType} {ConnectorId} - Deleting data at {URL}", ConnectorData.Type, Id, url);
        var request = new RestRequest(url, Method.Delete);
        request.Timeout = TimeSpan.FromSeconds(60);
        if (OAuth2Enabled)
        {
            var connectResult = await CheckAccessToken();
            if (!connectResult.Connected)
            {
                return "";
            }
            request = AddTokenHeader(request);
        }

        request = AddExtraHeaders(request, extraHeaders);
        request = AddPostData(request, postData);
        var response = await Client.ExecuteAsync(request);
        return response.Content!;
    }

    private RestRequest AddTokenHeader(RestRequest request)
    {
        // No header is added unless the access token is non-empty, as when authenticationType is
        // missing or none and no token was ever set.
        if (_token != null && _token.AccessToken != null && _token.AccessToken != "")
        {
            request.AddHeader("Authorization", "Bearer " + _token.AccessToken);
        }
        return request;
    }

    private static RestRequest AddExtraHeaders(RestRequest request, Dictionary<string, string>? extraHeaders)
    {
        if (extraHeaders != null)
        {
            foreach (var key in extraHeaders.Keys)
            {
                request.AddHeader(key, extraHeaders[key]);
            }
        }

        return request;
    }

    /// <summary>
    /// The object is serialized to JSON and sent as the body with content type application/json;
    /// null sends no body.
    /// </summary>
    private static RestRequest AddPostData(RestRequest request, object? postData)
    {
        if (postData != null)
        {
            var serializedData = JsonConvert.SerializeObject(postData);
            request.AddParameter("application/json", serializedData, ParameterType.RequestBody);
        }
        return request;
    }
    /// <summary>
    /// A missing or "none" authenticationType property counts as connected. Otherwise a null access
    /// token, or an ExpireDate at or before the current time, triggers the parameterless Connect.
    /// ExpireDate is compared against DateTime.UtcNow, so it must hold a UTC time.
    /// </summary>
    private async Task<ConnectResult> CheckAccessToken()
    {
        if (!ConnectorData.Properties.TryGetValue("authenticationType", out var authType) ||
            (string)authType == "none")
        {
            return new ConnectResult() { Connected = true };
        }

        if (_token?.AccessToken == null)
        {
            return await Connect();
        }
        // if the current time is larger or equal to the expireDate, we have to request a new token.
        if (DateTime.Compare(DateTime.UtcNow, _token.ExpireDate) >= 0)
        {
            return await Connect();
        }

        return new ConnectResult() { Connected = true };
    }

    /// <summary>
    /// Clearing the token makes the next request's token check reconnect.
    /// </summary>
    public override void Close()
    {
        _token = null;
        Logger.LogInformation("{ConnectorType} {ConnectorId} - Stopped", ConnectorData.Type, Id);
    }

    /// <summary>
    /// Subclasses implement the property-based connect and the data retrieval.
    /// </summary>
    protected abstract override Task<ConnectResult> Connect(Dictionary<string, object> properties);
    public abstract override Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure, List<QueryParameterDTO>? queryParameters = null, int? pageIndex = null, int? pageAmount = null, List<string>? orderBy = null);
}
