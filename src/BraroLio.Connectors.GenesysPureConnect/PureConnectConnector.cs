/*
 * Exposes a PureConnect system as a data source. It builds one PureConnectData and hands it to
 * three table creators and two retrievers. Connect starts the IceLib retriever, waits up to 15
 * seconds for its bridge, and only then starts the ICWS retriever's data task. GetData refuses
 * requests while the bridge is down. Otherwise it builds a skill, workgroup or agent table through
 * the creator for the requested category, then filters and pages it and returns it serialized as
 * JSON. Close stops both retrievers and also cuts short a Connect that is still waiting.
 */
using BraroLio.Connectors.GenesysPureConnect.DataRetrieval;
using BraroLio.Connectors.GenesysPureConnect.DataTableCreators;
using BraroLio.Shared;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Connectors.Rest;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models.DTOs;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace BraroLio.Connectors.GenesysPureConnect;
public class PureConnectConnector : RestConnector
{
    private readonly PureConnectData _pureConnectData;
    private readonly SkillDataTableCreator _skillDataTableCreator;
    private readonly AgentDataTableCreator _agentDataTableCreator;
    private readonly WorkgroupDataTableCreator _workgroupDataTableCreator;
    private readonly IcwsDataRetriever _icwsRetriever;
    private readonly IceLibDataRetriever _iceLibDataRetriever;
    private readonly ILogger _logger;
    /// <summary>
    /// Set by Close and read by Connect's wait loop, so a connector being closed stops waiting for
    /// the bridge.
    /// </summary>
    private bool closed;

    public PureConnectConnector(ConnectorDTO connector, ILogger<BaseConnector> logger, IMemoryCache cache, IBaseConnectorHelper baseConnectorHelper) : base(connector, logger, cache, baseConnectorHelper)
    {
        _logger = logger;
        // This single instance is passed by ref to every creator and retriever below, so they all
        // share one data object.
        _pureConnectData = new(logger);
        RestConnectorHelper restConnectorHelper = new(new JsonDataTableHelper(baseConnectorHelper));
        DataTableCreatorHelper dataTableCreatorHelper = new();
        _skillDataTableCreator = new(ref _pureConnectData, restConnectorHelper, dataTableCreatorHelper);
        _agentDataTableCreator = new(ref _pureConnectData, restConnectorHelper, dataTableCreatorHelper);
        _workgroupDataTableCreator = new(ref _pureConnectData, restConnectorHelper, dataTableCreatorHelper);
        // The ICWS retriever receives the base class's ConnectorData, while the IceLib retriever
        // receives the DTO's Properties.
        _icwsRetriever = new(ref _pureConnectData, ConnectorData, logger);
        _iceLibDataRetriever = new(ref _pureConnectData, connector.Properties, logger);
    }

    protected override async Task<ConnectResult> Connect(Dictionary<string, object> properties)
    {
        _logger.LogInformation($"{ConnectorData.Type} connector with id {Id} is trying to connect");
        
        // All four keys must exist. Their values are not checked here.
        if (!properties.ContainsKey("host") || !properties.ContainsKey("username") || !properties.ContainsKey("password") || !properties.ContainsKey("socketPort"))
        {
            var error = $"{ConnectorData.Type} {ConnectorData.Id} - Host, Username, Password or Socket port missing";
            _logger.LogInformation(error);
            return new ConnectResult()
            {
                Connected = false,
                ErrorMessage = error
            };
        }

        _iceLibDataRetriever.StartIceLibDataRetriever();

        // Polls once a second and stops when the bridge connects, when 15 seconds pass, or when
        // Close runs. A bridge that connects at 3.5 seconds is seen at the 4-second check.
        DateTime bridgeConnectTimeout = DateTime.Now.AddSeconds(15);
        while (!_iceLibDataRetriever.BridgeConnected && (DateTime.Now < bridgeConnectTimeout && !closed))
        {
            await Task.Delay(1000);
        }

        if (!_iceLibDataRetriever.BridgeConnected)
        {
            return new ConnectResult()
            {
                Connected = false,
                ErrorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - PureConnect bridge not connected"
            };
        }

        // Starts only once the bridge is up, so data is never fetched over ICWS for a connect that
        // failed.
        _icwsRetriever.StartGetDataTask();
        _logger.LogInformation($"{ConnectorData.Type} {Id} - Started");

        return new ConnectResult()
        {
            Connected = true
        };
    }
    public override Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure, List<QueryParameterDTO>? queryParameters = null, int? pageIndex = null, int? pageAmount = null, List<string>? orderBy = null)
    {
        // Checked first, so no table is built while the bridge is down, even for a connector that
        // connected earlier.
        if (!_iceLibDataRetriever.BridgeConnected)
        {
            return Task.FromResult(new GetDataResult(GetDataResultCode.Failure, null, $"{ConnectorData.Type} {ConnectorData.Id} - PureConnect bridge not connected"));
        }
        try
        {
            var table = BaseConnectorHelper.GetDefaultTable(connectorDataStructure);

            // The category decides which table is built. An unknown category returns a Failure
            // result with no message.
            switch (connectorDataStructure.Properties["category"] as string) 
            {
                case "GenesysPureConnect.skill":
                    table = _skillDataTableCreator.CreateAndFillSkillDataTable(table, connectorDataStructure);
                    break;
                case "GenesysPureConnect.workgroup":
                    table = _workgroupDataTableCreator.CreateAndFillWorkgroupDataTable(table, connectorDataStructure);
                    break;
                case "GenesysPureConnect.agent":
                    table = _agentDataTableCreator.CreateAndFillAgentDataTable(table, connectorDataStructure);
                    break;
                default:
                    return Task.FromResult(new GetDataResult(GetDataResultCode.Failure));
            }
            
            if(queryParameters != null)
            {
                // Filtering is skipped entirely when no query parameters are given.
                table = BaseConnectorHelper.FilterData(table, connectorDataStructure.DataStructure.Columns, queryParameters);
            }

            // Taken after filtering but before paging, so the result reports the full filtered row
            // count rather than the size of the returned page.
            var size = table.Rows.Count;
            table = BaseConnectorHelper.ApplyPaging(table, pageIndex, pageAmount);

            // Newtonsoft serializes a DataTable as a JSON array with one object per row.
            var data = Newtonsoft.Json.JsonConvert.SerializeObject(table);
            return Task.FromResult(new GetDataResult(GetDataResultCode.Success, table, data, size));
        }
        catch(Exception ex)
        {
            var message = $"{ConnectorData.Type} {ConnectorData.Id} - An error occured while retrieving data";
            Logger.LogError(ex, message);
            return Task.FromResult(new GetDataResult(GetDataResultCode.Failure, null, message));
        }
    }
    public override void Close()
    {
        // The flag is set first, so a Connect still in its wait loop exits at its next check,
        // about a second later at most.
        closed = true;
        _icwsRetriever.StopDataRetrieval();
        _iceLibDataRetriever.StopIceLibSocket();
        base.Close();
    }
}
