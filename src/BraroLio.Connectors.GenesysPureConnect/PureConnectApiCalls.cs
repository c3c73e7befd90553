/*
 * Wraps the ICWS REST calls of a PureConnect server: opening a session, reading paged
 * configuration lists of skills, users and workgroups, and subscribing to and reading user status
 * messages. CreateGenesysCsrfToken must succeed first, because it stores the session id, CSRF
 * token and cookie in _token, and every later call builds its URL and headers from that token. All
 * requests go through PureConnectRequest on one shared RestClient. The three list getters hand
 * their URL to GetPagedData, which asks GetConfigurationData for 200-item ranges until the
 * reported total is reached. Most failures are logged and turned into false, null or an empty list
 * rather than thrown.
 */
using BraroLio.Connectors.GenesysPureConnect.Models;
using BraroLio.Shared.Connectors;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RestSharp;

namespace BraroLio.Connectors.GenesysPureConnect;
public class PureConnectApiCalls
{
    private readonly RestClient _client;
    private readonly ILogger<BaseConnector> _logger;
    /// <summary>
    /// Null until CreateGenesysCsrfToken succeeds. The list getters read it outside any try, so
    /// calling them before a session exists throws to the caller. The status calls read it inside
    /// their try and return false or an empty list instead.
    /// </summary>
    private PureConnectToken _token;

    public PureConnectApiCalls(ILogger<BaseConnector> logger)
    {
        _client = new();
        _logger = logger;
    }
    /// <summary>
    /// The defaults for __type and applicationName are added to the caller's own dictionary, and
    /// only when missing, so values the caller set win. username and password must be present, or
    /// the indexer throws and the catch returns false. Success needs a successful status, a body
    /// holding both a CSRF token and a session id, and a Set-Cookie header.
    /// </summary>
    public async Task<bool> CreateGenesysCsrfToken(Dictionary<string, object> properties, string host)
    {
        try
        {
            properties.TryAdd("__type", "urn:inin.com:connection:icAuthConnectionRequestSettings");
            properties.TryAdd("applicationName", "Pure Connect Connector Application");
            
            _logger.LogDebug("Trying to connect with: " + host);
            
            var url = host + "/icws/connection";
            var postData = new Dictionary<string, object>
            {
                { "__type", properties["__type"] },
                { "applicationName", properties["applicationName"] },
                { "userID", properties["username"] },
                { "password", properties["password"] },
            };
            
            // No extra headers are sent, since no token exists yet for this session.
            var response = await PureConnectRequest(url, Method.Post, null, postData);
            
            if (!response.IsSuccessful)
            {
                _logger.LogWarning("The following error occured while trying to get the CSRF token: " + response.ErrorException.Message);
                return false;
            }

            var connectResponse = JsonConvert.DeserializeObject<ConnectResponse>(response.Content!);
            
            if (connectResponse == null || connectResponse.CsrfToken == null || connectResponse.SessionId == null)
            {
                return false;
            }
            
            if (response == null || response.Headers == null)
            {
                return false;
            }
            
            // This cookie is replayed as the Cookie header on every later call, so a response
            // without Set-Cookie is treated as a failed connect.
            var setCookieHeader = response.Headers.FirstOrDefault(x => x.Name == "Set-Cookie");
            
            if (setCookieHeader == null)
            {
                return false;
            }
            
            // Keeps the cookie's name=value as it comes: the part of the Set-Cookie value before
            // the first ';'.
            var cookie = setCookieHeader.Value!.ToString()!.Split(";")[0];
            
            // Replaces any earlier token, so every later call switches to the new session.
            _token = new()
            {
                CsrfToken = connectResponse.CsrfToken,
                SessionId = connectResponse.SessionId,
                Cookie = cookie
            };
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("The following error occured during the creation of the csrf token: " + ex.Message);
            return false;
        }
    }
    public async Task<List<SkillResponse>> GetListOfSkills(string host) 
    {
        // The select parameter limits which fields each configuration item returns. The workgroup
        // and user getters below follow the same pattern.
        var url = host + $"/icws/{_token.SessionId}/configuration/skills?select=configurationId,userAssignments,workgroupAssignments";
        return await GetPagedData<SkillResponse>(url);
    }
    public async Task<List<AgentResponse>> GetListOfAgents(string host)
    {
        var url = host + $"/icws/{_token.SessionId}/configuration/users?select=configurationId,workgroups,statusText,skills,utilizations";
        return await GetPagedData<AgentResponse>(url);
    }
    public async Task<List<WorkgroupResponse>> GetListOfWorkgroups(string host)
    {
        var url = host + $"/icws/{_token.SessionId}/configuration/workgroups?select=configurationId,utilizations";
        return await GetPagedData<WorkgroupResponse>(url);
    }
    /// <summary>
    /// Worked example with 450 items: the first call reads 0-199 and learns maxIndex 450, so
    /// startIndex becomes 200. The next call reads 200-399 and startIndex becomes 400. The next
    /// reads 400-599 and startIndex becomes 600. Since 600 is not below 450, the loop stops after
    /// three requests.
    /// </summary>
    private async Task<List<T>> GetPagedData<T>(string url) 
    {
        int startIndex = 0;
        int itemCount = 200;
        int maxIndex = int.MaxValue;
        List<T> returnList = new();
        while(startIndex < maxIndex)
        {
            try
            {
                var response = await GetConfigurationData<T>(url, startIndex, itemCount);
                if (response != null && response.Items != null)
                {
                    returnList.AddRange(response.Items);
                    startIndex += itemCount;
                    // Refreshed on every page, so the last response's total decides when paging
                    // ends.
                    maxIndex = response.TotalItemCount;
                }
                else
                {
                    _logger.LogWarning("The following warning occured while getting the paged data: The paged data is null");
                    // A null page ends the loop but keeps the pages already gathered, so the
                    // caller gets a partial list rather than an error.
                    maxIndex = 0;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("The following error occured while getting the paged data: " + ex.Message);
            }
        }
        return returnList;
    }
    private async Task<IcwsGetData<T>> GetConfigurationData<T>(string url, int startIndex, int itemCount) 
    {
        try
        {
            // Range bounds are inclusive: startIndex 200 with 200 items sends items=200-399.
            var endIndex = startIndex + itemCount - 1;
            var extraHeaders = new Dictionary<string, string>
            {
                { "ININ-ICWS-CSRF-Token", _token.CsrfToken! },
                { "Cookie", _token.Cookie! },
                { "Range", $"items={startIndex}-{endIndex}" }
            };
            var response = await PureConnectRequest(url, Method.Get, extraHeaders);
            var data = JsonConvert.DeserializeObject<IcwsGetData<T>>(response.Content!);
            // When the body reports no total, the total is filled in from the Content-Range
            // header.
            data.TotalItemCount = GetTotalItemCount(data.TotalItemCount, response);
            
            // A null return is what makes GetPagedData stop.
            if (!response.IsSuccessful || data == null)
            {
                return null;
            }

            return data;
        }
        catch (Exception ex)
        {
            _logger.LogError("The following error occured while getting the configuration data: " + ex.Message);
            return null;
        }
    }
    /// <summary>
    /// Only used when the body's count is 0. It takes the text after the first '/' of
    /// Content-Range, so 'items 0-199/450' gives 450. A missing header or a non-numeric total keeps
    /// 0. With a total of 0, GetPagedData stops after the first page, because startIndex 200 is not
    /// below 0.
    /// </summary>
    private int GetTotalItemCount(int oldTotalItemCount, RestResponse response) {
        if(oldTotalItemCount == 0) {
            var contentRangeHeader = response.ContentHeaders.FirstOrDefault(x => x.Name == "Content-Range");
            
            if (contentRangeHeader != null) {
                var split = contentRangeHeader.Value!.ToString()!.Split("/");
                if(split.Length > 1 && int.TryParse(split[1], out var newTotalItemCount)) {
                    return newTotalItemCount;
                }
            }
        }
        return oldTotalItemCount;
    }
    
    /// <summary>
    /// Sends a PUT that sets the status subscription to the given user ids and asks for the listed
    /// status properties. It returns false on any non-success status or exception.
    /// </summary>
    public async Task<bool> StartUserStatusWatch(string host, List<string> userIds)
    {
        try
        {
            var url = host + $"/icws/{_token.SessionId}/messaging/subscriptions/status/user-statuses";
            var userStatusProperties = new List<string> { 
                "userId", "statusId", "notes", "statusChanged", "loggedIn" 
            };
            var extraHeaders = new Dictionary<string, string>
            {
                { "ININ-ICWS-CSRF-Token", _token.CsrfToken! },
                { "Cookie", _token.Cookie! }
            };
            var postData = new Dictionary<string, object>{
                { "userIds", userIds },
                { "userStatusProperties", userStatusProperties }
            };
            var response = await PureConnectRequest(url, Method.Put, extraHeaders, postData);
            if (!response.IsSuccessful)
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("The following error occured while starting the user status watch: " + ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Returns the user statuses of every queued message that holds them, in the order queued. It
    /// returns an empty list on failure or when no message is queued.
    /// </summary>
    public async Task<List<UserStatusResponse>> GetUserStatusResponses(string host)
    {
        try
        {
            var url = host + $"/icws/{_token.SessionId}/messaging/messages";
            var extraHeaders = new Dictionary<string, string>
            {
                { "ININ-ICWS-CSRF-Token", _token.CsrfToken! },
                { "Cookie", _token.Cookie! }
            };
            // Reads the session's queued messages with the same CSRF token and cookie pair used by
            // every other session call.
            var response = await PureConnectRequest(url, Method.Get, extraHeaders);
            var data = JsonConvert.DeserializeObject<List<UserStatusWatchResponse>>(response.Content!);
            if (!response.IsSuccessful || !data.Any())
            {
                return new();
            }
            // Messages without a status list are skipped, and the rest are flattened: one message
            // with three statuses adds three entries.
            return data.Where(x => x.UserStatusList != null).SelectMany(x => x.UserStatusList).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError("The following error occured while getting the user status response: " + ex.Message);
            return new();
        }
    }
    /// <summary>
    /// Every request asks for Dutch responses and declares a JSON content type. Extra headers are
    /// added after these defaults. When postData is given, it is serialized as the body.
    /// ExecuteAsync reports HTTP and transport errors on the returned response, which is why
    /// callers check IsSuccessful.
    /// </summary>
    private async Task<RestResponse> PureConnectRequest(string url, Method method, Dictionary<string, string>? extraHeaders = null, Dictionary<string, object>? postData = null)
    {

        var request = new RestRequest(url, method);

        request.AddHeader("Accept-Language", "nl-NL,nl");
        request.AddHeader("Content-Type", "application/json");
        if (extraHeaders != null)
        {
            foreach (var header in extraHeaders)
            {
                request.AddHeader(header.Key, header.Value);
            }
        }
        if (postData != null)
        {
            request.AddBody(postData);
        }
        return await _client.ExecuteAsync(request);
    }
}
