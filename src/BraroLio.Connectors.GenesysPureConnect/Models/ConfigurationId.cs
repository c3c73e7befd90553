/*
 * Maps a JSON configuration reference with id, displayName and uri fields onto a plain object.
 */
using Newtonsoft.Json;

namespace BraroLio.Connectors.GenesysPureConnect.Models
{
    public class ConfigurationId
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
        [JsonProperty("uri")]
        public string Uri { get; set; }
    }
}
