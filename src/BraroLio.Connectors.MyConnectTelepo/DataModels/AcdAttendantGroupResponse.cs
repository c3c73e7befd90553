/*
 * Describes the ACD attendant group reply: a list of groups, each with an id, a name and its
 * agents held as loose key-value dictionaries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BraroLio.Connectors.MyConnectTelepo.DataModels;

public class AcdAttendantGroupResponse
{
	[JsonProperty("groups")]
	public List<AcdAttendantGroup> Groups { get; set; }
}

public class AcdAttendantGroup
{
	[JsonProperty("id")]
	public int Id { get; set; }
		
	[JsonProperty("name")]
	public string Name { get; set; }
		
	[JsonProperty("agents")]
	public List<Dictionary<string, object>> Agents { get; set; } 
}
