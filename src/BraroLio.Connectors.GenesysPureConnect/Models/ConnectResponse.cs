/*
 * Receives a JSON connection response: the CSRF token, session id, alternate host list, the user's
 * id and display name, and the icServer value.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BraroLio.Connectors.GenesysPureConnect.Models
{
    public class ConnectResponse
    {
        [JsonProperty("csrfToken")]
        public string CsrfToken { get; set; }

        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("alternateHostList")]
        public List<string> AlternateHostList { get; set; }

        [JsonProperty("userID")]
        public string UserID { get; set; }

        [JsonProperty("userDisplayName")]
        public string UserDisplayName { get; set; }

        [JsonProperty("icServer")]
        public string IcServer { get; set; }
    }
}
