/*
 * Declares the two table layouts this connector offers: one for queues and one for agents. Each
 * column maps a display name to a key (OriginalName) in the dictionaries that GetData builds from
 * the API replies. One column per structure is the primary key and one is the name key.
 * GetDataStructures hands both layouts to the caller in a fixed order: queue first, then agent.
 */
using System.Collections.Generic;
using BraroLio.Shared;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Connectors.MyConnectTelepo;

public class DataStructureProvider: IDataStructureProvider
{
	/// <summary>
	/// SystemKey has the same text as the queue category case in GetData. Each OriginalName is a
	/// key taken unchanged from a queue dictionary in the statistics reply.
	/// </summary>
	private readonly DataStructure queueDataStructure =	new DataStructure()
	{
		Name = "MyConnect Telepo - Queue",
		SystemKey = "MyConnectTelepo.queue",
		Columns = new List<Column>()
		{								
			new Column() { Name = "Id", SystemColumn = true, OriginalName = "id", PrimaryKey = true, Type = DataType.Number },
			new Column() { Name = "Name", SystemColumn = true, OriginalName = "name", NameKey = true, Type = DataType.Text },
			new Column() { Name = "Domain", SystemColumn = true, OriginalName = "domain", Type = DataType.Text },
			new Column() { Name = "Number", SystemColumn = true, OriginalName = "number", Type = DataType.Text },
			new Column() { Name = "Calls Waiting", SystemColumn = true, OriginalName = "queueLength", Type = DataType.Number },
			new Column() { Name = "Agents Available", SystemColumn = true, OriginalName = "availableAgents", Type = DataType.Number },
			new Column() { Name = "Agents Logged In", SystemColumn = true, OriginalName = "loggedInAgents", Type = DataType.Number },
			new Column() { Name = "Longest Waiting", SystemColumn = true, OriginalName = "longestWaiting", Type = DataType.Time },
			new Column() { Name = "Last Wait", SystemColumn = true, OriginalName = "lastWait", Type = DataType.Time },
			new Column() { Name = "Average Wait", SystemColumn = true, OriginalName = "averageWait", Type = DataType.Time },
			new Column() { Name = "Dropped Calls (period)", SystemColumn = true, OriginalName = "droppedCallsForPeriod", Type = DataType.Number },
			new Column() { Name = "Total Calls (period)", SystemColumn = true, OriginalName = "totalCallsForPeriod", Type = DataType.Number },
			new Column() { Name = "Answered Calls (period)", SystemColumn = true, OriginalName = "answeredCallsForPeriod", Type = DataType.Number },
			new Column() { Name = "Dropped Calls (last 24h)", SystemColumn = true, OriginalName = "droppedCallsLast24h", Type = DataType.Number },
			new Column() { Name = "Total Calls (last 24h)", SystemColumn = true, OriginalName = "totalCallsLast24h", Type = DataType.Number },
			new Column() { Name = "Answered Calls (last 24h)", SystemColumn = true, OriginalName = "answeredCallsLast24h", Type = DataType.Number },
		}
	};

	/// <summary>
	/// Only "id" and "isAvailable" come straight from the agent dictionaries. GetData writes "name"
	/// and "acdGroups" itself before the table is filled.
	/// </summary>
	private readonly DataStructure agentDataStructure =	new DataStructure()
	{
		Name = "MyConnect Telepo - Agent",
		SystemKey = "MyConnectTelepo.agent",
		Columns = new List<Column>()
		{								
			new Column() { Name = "Id", SystemColumn = true, OriginalName = "id", PrimaryKey = true, Type = DataType.Text },
			new Column() { Name = "Name", SystemColumn = true, OriginalName = "name", NameKey = true, Type = DataType.Text },
			new Column() { Name = "Is Available", SystemColumn = true, OriginalName = "isAvailable", Type = DataType.Boolean },
			new Column() { Name = "Status", SystemColumn = true, OriginalName = "activity", Type = DataType.Text },
			new Column() { Name = "ACD Groups", SystemColumn = true, OriginalName = "acdGroups", Type = DataType.Text, IsList = true },
		}
	};

	public IEnumerable<DataStructure> GetDataStructures()
	{
		// A new collection expression is built on each call, but it holds the same two instances
		// every time.
		return [queueDataStructure, agentDataStructure];
	}
}
