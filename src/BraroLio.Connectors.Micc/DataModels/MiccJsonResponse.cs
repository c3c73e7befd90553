/*
 * Newtonsoft.Json bindings for a response body that carries "_links" and "count" at the top level
 * and its record list under "_embedded" → "items", with each record kept as a name-to-value
 * dictionary.
 */
using Newtonsoft.Json;

namespace BraroLio.Connectors.Micc.DataModels
{
    public class MiccJsonResponse
    {
        [JsonProperty("_links")]
        public Dictionary<string, object> Links { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("_embedded")]
        public JsonEmbedded Embedded { get; set; }
    }

    public class JsonEmbedded
    {
        [JsonProperty("items")]
        public List<Dictionary<string, object>> Items { get; set; }
    }

}
