/*
 * Reads MyConnect Telepo queue statistics and agent data over REST. Connect checks for the
 * required properties and stores them in fields. GetData then uses those fields to build its
 * request URLs, so it needs a successful Connect first; before that, domain and token are empty
 * strings. GetData picks an endpoint by the structure's category and turns the reply into a list
 * of dictionaries. It then fills the table from that list, filters the rows, counts them and pages
 * them.
 */
using System;
using BraroLio.Shared.Connectors.Rest;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using BraroLio.Connectors.MyConnectTelepo.DataModels;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Models.DTOs;
using BraroLio.Shared.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroLio.Connectors.MyConnectTelepo;

public class MyConnectTelepo : RestConnector
{
	public const string BASE_API_URL = "https://my.my-connect.nl/api";

	/// <summary>
	/// Set by Connect and used as a path segment in both request URLs.
	/// </summary>
	private string domain = string.Empty;

	/// <summary>
	/// Sent as the "t" query parameter on every request.
	/// </summary>
	private string token = string.Empty;

	/// <summary>
	/// Only the agent URL uses this, as the last path segment.
	/// </summary>
	private string tokenUserName = string.Empty;

	// The optional "baseApiUrl" property replaces BASE_API_URL, e.g. to point at a stand-in.
	private string baseApiUrl = BASE_API_URL;

	public MyConnectTelepo(ConnectorDTO connector, ILogger<BaseConnector> logger, IMemoryCache cache, IBaseConnectorHelper baseConnectorHelper) : base(connector, logger, cache, baseConnectorHelper)
	{
		// No OAuth2 integration
		OAuth2Enabled = false;
	}
		
	protected override Task<ConnectResult> Connect(Dictionary<string, object> properties)
	{
		var requiredProperties = new List<string>
		{
			"domain",
			"token",
			"tokenUserName"
		};

		if (!RestConnectorHelper.ContainsAllAdditionalProperties(properties, requiredProperties))
		{
			// On this path none of the fields are assigned, so they keep whatever values they held
			// before.
			return Task.FromResult(new ConnectResult { Connected = false, ErrorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - domain, token or tokenUserName properties missing" });
		}

		domain = properties["domain"].ToString();
		token = properties["token"].ToString();
		tokenUserName = properties["tokenUserName"].ToString();
		if (properties.ContainsKey("baseApiUrl"))
			baseApiUrl = properties["baseApiUrl"].ToString();

		Logger.LogInformation("{ConnectorType} {ConnectorId} - Started", ConnectorData.Type, Id);
		return Task.FromResult(new ConnectResult { Connected = true });
	}

	public override async Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure, List<QueryParameterDTO> queryParameters = null, int? pageIndex = null, int? pageAmount = null, List<string> orderBy = null)
	{
		var dataTable = BaseConnectorHelper.GetDefaultTable(connectorDataStructure);

		var items = new List<Dictionary<string, object>>();

		try
		{
			var category = (string)connectorDataStructure.Properties["category"];
			switch (category)
			{
				case "MyConnectTelepo.queue":
				{
					var url = $"{baseApiUrl}/queue/statistics/v1/list/{domain}?t={token}";
					var response = await FetchObject<QueueStatisticsResponse>(url);
					// FetchObject returns a wrapper whose Response holds the deserialized reply.
					items = response.Response.Queues;
					break;
				}
				case "MyConnectTelepo.agent":
				{
					var url = $"{baseApiUrl}/user/acd-attendant-group/{domain}/{tokenUserName}?t={token}";
					var response = await FetchObject<AcdAttendantGroupResponse>(url);
					var agentList = new List<Dictionary<string, object>>();
					// An agent in several groups is listed once per group. Merging by id keeps one
					// row per agent. For example, id "7" in Sales and then in Support gives one
					// row with acdGroups ["Sales", "Support"]. Only the first dictionary seen is
					// kept, and later copies add just their group name.
					foreach (var attendantGroup in response.Response.Groups)
					{
						foreach (var agent in attendantGroup.Agents)
						{
							// Agents who are not logged in are skipped. An agent logged out in
							// every group therefore produces no row.
							if ((bool)agent["isLoggedIn"])
							{
								var agentId = agent["id"];
								agent["name"] = $"{agent["firstName"]} {agent["lastName"]}";
								var existingAgent = agentList.FirstOrDefault(x => (string)x["id"] == (string)agentId);
								if (existingAgent == null)
								{
									// The list is created as List<string> because the else branch
									// casts it back to that type to append further groups.
									agent["acdGroups"] = new List<string> { attendantGroup.Name };
									agentList.Add(agent);
								}
								else
								{
									(existingAgent["acdGroups"] as List<string>)!.Add(attendantGroup.Name);
								}
							}
						}
					}
					items = agentList;
					break;
				}
				default:
					// An unknown category returns Failure before any request is sent.
					Logger.LogError("{ConnectorType} {ConnectorId} - Category does not exist", ConnectorData.Type, Id);
					return new GetDataResult(GetDataResultCode.Failure);
			}
		}
		catch (JsonException ex) 
		{
			// Only JSON errors become a Failure result here; any other exception leaves this
			// method.
			Logger.LogError(ex, "{ConnectorType} {ConnectorId} - An error occured while retrieving data", ConnectorData.Type, Id);
			return new GetDataResult(GetDataResultCode.Failure);
		}

		// No results from from api call
		if (items == null || items.Count == 0)
		{
			// A reply with no queues, or with no logged-in agents, gives Failure rather than an
			// empty successful table.
			return new GetDataResult(GetDataResultCode.Failure);
		}
			
		// Fill datatable with json results
		var fullDataTable = RestConnectorHelper.FillDataTable(items, connectorDataStructure, dataTable);
			
		if (queryParameters != null)
		{
			// Filtering runs before the count, so the total reflects the filtered rows.
			fullDataTable = BaseConnectorHelper.FilterData(fullDataTable, connectorDataStructure.DataStructure.Columns, queryParameters);
		}
			
		// Taken before paging, so callers get the full match count. For example, 45 filtered rows
		// with a page size of 20 still report 45.
		var totalAmountOfResults = fullDataTable.Rows.Count;

		fullDataTable = BaseConnectorHelper.ApplyPaging(fullDataTable, pageIndex, pageAmount);

		// Returns the paged table together with its JSON serialization.
		return new GetDataResult(GetDataResultCode.Success, fullDataTable, JsonConvert.SerializeObject(fullDataTable), totalAmountOfResults);
	}
}
