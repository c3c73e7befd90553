/*
 * Interface over Newtonsoft JObject creation from a JSON string or a JsonReader.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroLio.Shared.Interfaces.Wrappers;
public interface IJObjectWrapper
{
    JObject Parse(string json);
    JObject Load(JsonReader reader);
}
