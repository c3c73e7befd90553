/*
 * Describes the queue statistics reply, whose "queue" array holds one loose key-value dictionary
 * per queue.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BraroLio.Connectors.MyConnectTelepo.DataModels;

public class QueueStatisticsResponse
{
	[JsonProperty("queue")]
	public List<Dictionary<string, object>> Queues { get; set; }
}
