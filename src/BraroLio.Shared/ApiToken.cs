/*
 * Holds an access and refresh token read from JSON, plus an ExpireDate that no JSON name is mapped
 * to.
 */
using Newtonsoft.Json;

namespace BraroLio.Shared;

public class ApiToken
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }

    [JsonProperty("expires_in")]
    public string ExpiresIn { get; set; }
    public DateTime ExpireDate { get; set; }
}
