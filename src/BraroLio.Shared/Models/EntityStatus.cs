/*
 * Entity state selector: active, deleted, or All for both.
 */
using Newtonsoft.Json;

namespace BraroLio.Shared.Models;
public enum EntityStatus
{
    [JsonProperty("active")]
    Active,
    [JsonProperty("deleted")]
    Deleted,
    [JsonProperty("all")]
    All
}
