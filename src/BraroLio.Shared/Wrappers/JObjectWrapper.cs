/*
 * Forwards loading a JObject from a JsonReader or a string to Newtonsoft's static JObject methods
 * through an interface.
 */
using BraroLio.Shared.Interfaces.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroLio.Shared.Wrappers;

public class JObjectWrapper : IJObjectWrapper
{
    public JObject Load(JsonReader reader) => JObject.Load(reader);
    public JObject Parse(string json) => JObject.Parse(json);
}
