/*
 * Reads data from a pair of CCX nodes by asking each over HTTP whether it is the database master,
 * then sending queries to an Informix SQL connector for that node. Connect only records the two
 * host names. GetData and RetrieveHistoricData both refuse to run until Connect has succeeded,
 * then call GetMasterDbServer and GetSqlConnector in that order before handing the request on. The
 * node last seen as master is remembered and checked first, so a stable pair needs one HTTP probe
 * per call. A SQL connector is created for each node the first time it is needed and reused until
 * Close.
 */
using BraroLio.Connectors.SQL;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models;
using BraroLio.Shared.Models.DTOs;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace BraroLio.Connectors.CiscoCCX;

public class CiscoCCXConnector : BaseConnector
{
	private string ccxServer1 = string.Empty;
	private string ccxServer2 = string.Empty;

    /// <summary>
    /// Node 1 then node 2; this order sets which node the fallback loop in GetMasterDbServer probes
    /// first. It is only assigned in Connect.
    /// </summary>
    private List<string> ccxServers;
	private SqlConnector sqlConnector1;
	private SqlConnector sqlConnector2;

	private readonly HttpClient httpClient = new();

    /// <summary>
    /// Node that last answered as master, or empty when none is known.
    /// </summary>
    private string oldMasterServer = string.Empty;
    /// <summary>
    /// Set only by a successful Connect; Close does not clear it.
    /// </summary>
    private bool _connected;

	public CiscoCCXConnector(ConnectorDTO connector, ILogger<BaseConnector> logger, IMemoryCache cache, IBaseConnectorHelper baseConnectorHelper) 
		: base(connector, logger, cache, baseConnectorHelper) { }
	

	protected override Task<ConnectResult> Connect(Dictionary<string, object> properties)
	{
		// A missing key and a non-string value both leave the host empty.
		ccxServer1 = properties.ContainsKey("ccx1-host") ? properties["ccx1-host"] as string ?? string.Empty : string.Empty;
		ccxServer2 = properties.ContainsKey("ccx2-host") ? properties["ccx2-host"] as string ?? string.Empty : string.Empty;
        ccxServers = [ccxServer1, ccxServer2];
		// Connect fails only when both hosts are empty, so one configured node is enough.
		if (ccxServers[0] == string.Empty && ccxServers[1] == string.Empty)
		{
            return Task.FromResult(new ConnectResult() { Connected = false, ErrorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - No CCX Server host provided" });
		}

        _connected = true;
		return Task.FromResult(new ConnectResult() { Connected = true });
    }

    public override async Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure, List<QueryParameterDTO>? queryParameters = null, int? pageIndex = null, int? pageAmount = null, List<string>? orderBy = null)
    {
		if (!_connected)
		{
            var errorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - Tried to get data before connecting";
            Logger.LogError(errorMessage);
            return new GetDataResult(GetDataResultCode.Failure, null, errorMessage);
        }

		// The master is looked up on every call, so a switch of master between nodes takes effect
		// on the next request.
		var currentMasterServer = await GetMasterDbServer();
		if (currentMasterServer.IsNullOrEmpty())
		{
			var errorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - Could not connect to any CCX server";
            Logger.LogError(errorMessage);
            return new GetDataResult(GetDataResultCode.Failure, null, errorMessage);
        }

        var currentSqlConnector = await GetSqlConnector(currentMasterServer);
        return currentSqlConnector != null ? await currentSqlConnector.GetData(connectorDataStructure, queryParameters, pageIndex, pageAmount, null) : new GetDataResult(GetDataResultCode.Failure, null, $"{ConnectorData.Type} {ConnectorData.Id} - No SQL connector could be found");
    }

	/// <summary>
	/// Runs the same checks as GetData, but executes the named stored procedure with the given
	/// parameters on the master node.
	/// </summary>
	public async Task<GetDataResult> RetrieveHistoricData(ConnectorDataStructureDTO connectorDataStructure, string storedProcedureName, Dictionary<string, object> parameters)
	{
        if (!_connected)
        {
            var errorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - Tried to get data before connecting";
            Logger.LogError(errorMessage);
            return new GetDataResult(GetDataResultCode.Failure, null, errorMessage);
        }

        var currentMasterServer = await GetMasterDbServer();
        if (currentMasterServer.IsNullOrEmpty())
        {
			var errorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - Could not connect to any CCX server";
            Logger.LogError(errorMessage);
            return new GetDataResult(GetDataResultCode.Failure, null, errorMessage);
        }

        var currentSqlConnector = await GetSqlConnector(currentMasterServer);
        return currentSqlConnector != null ? await currentSqlConnector.GetStoredProcedure(connectorDataStructure, storedProcedureName, parameters, true) : new GetDataResult(GetDataResultCode.Failure, null, $"{ConnectorData.Type} {ConnectorData.Id} - No SQL connector could be found");
    }

    /// <summary>
    /// With only one host configured, that host is returned without any HTTP check. With two, the
    /// remembered master is tried first and then the other node. For example, if node 1 was master
    /// and now fails the check, the loop skips node 1, probes node 2, and on success stores node 2
    /// as the remembered master.
    /// </summary>
    private async Task<string> GetMasterDbServer()
    {
        if (ccxServer1.IsNullOrEmpty())
        {
            return ccxServer2.IsNullOrEmpty() ? string.Empty : ccxServer2;
        }

        if (ccxServer2.IsNullOrEmpty())
        {
            return ccxServer1;
        }

        if (!oldMasterServer.IsNullOrEmpty())
        {
            if (await CheckIfMaster(oldMasterServer))
            {
                return oldMasterServer;
            }
        }

        foreach (var ccxServer in ccxServers)
        {
            if (ccxServer != oldMasterServer)
            {
                if (await CheckIfMaster(ccxServer))
                {
                    oldMasterServer = ccxServer;
                    return ccxServer;
                }
            }
        }

		// Clearing the remembered master makes the next call probe both nodes in list order.
		oldMasterServer = string.Empty;
        return string.Empty;

    }

	public async Task<bool> CheckIfMaster(string ccxServer)
	{
		try
		{
			var requestUrl = "http://" + ccxServer + "/uccx/isDBMaster";
            using var response = await httpClient.GetAsync(requestUrl);
			if (response.IsSuccessStatusCode)
			{
				var xml = await response.Content.ReadAsStringAsync();
				// A plain substring match on the body rather than XML parsing, so any other
				// content, or a non-success status, counts as not master.
				if(xml.Contains("<isMaster>true</isMaster>"))
				{
                    return true;
				}
			}
		}
		catch (System.Exception)
		{
            // Unreachable hosts and other request errors are logged and treated as not master, so
            // the caller can go on to the other node.
            Logger.LogError($"{ConnectorData.Type} {Id} - Could not connect to CCX server {ccxServer}");
        }

        return false;
    }

    private async Task<SqlConnector?> GetSqlConnector(string currentMasterServer)
    {
        SqlConnector? currentSqlConnector;
        int ccxServerId;
        // Any server that is not ccxServer1 is mapped to node 2's connector and settings.
        if (currentMasterServer == ccxServer1)
        {
            currentSqlConnector = sqlConnector1;
            ccxServerId = 1;
        }
        else
        {
            currentSqlConnector = sqlConnector2;
            ccxServerId = 2;
        }

        if (currentSqlConnector == null)
        {
            // Each node's SQL connector gets its own copy of the properties, with host, port and
            // server set to that node's informix settings, since it re-reads them on every call.
            ConnectorDTO nodeData = new() { Id = ConnectorData.Id, Type = ConnectorData.Type, Properties = new(ConnectorData.Properties) };
            // Node 1 reads the informix1-* keys and node 2 reads the informix2-* keys.
            nodeData.Properties["host"] = ConnectorData.Properties[$"informix{ccxServerId}-host"];
            nodeData.Properties["port"] = ConnectorData.Properties[$"informix{ccxServerId}-port"];
            nodeData.Properties["server"] = ConnectorData.Properties[$"informix{ccxServerId}-server"];
			nodeData.Properties["databaseType"] = (int)SqlDatabaseType.Informix;

            currentSqlConnector = new SqlConnector(nodeData, Logger, Cache, BaseConnectorHelper);
			await currentSqlConnector.Connect();
            
			// The new connector is cached in the node's field, so later calls for the same node
			// skip creation.
			if (ccxServerId == 1)
			{
				sqlConnector1 = currentSqlConnector;
			}
			else
			{
				sqlConnector2 = currentSqlConnector;
			} 
        }

        return currentSqlConnector;

    }

	/// <summary>
	/// Only connectors that were actually created are closed; a node that was never used still has
	/// a null field and is skipped.
	/// </summary>
	public override void Close()
	{
		sqlConnector1?.Close();
		sqlConnector2?.Close();
	}
}
