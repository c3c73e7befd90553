using BraroLio.Shared.DTOs;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models;
using BraroLio.Shared.Models.DTOs;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace BraroLio.Shared.Connectors;

/// <summary>
/// Base of every connector. The hub creates each one through this four-argument constructor and
/// calls Connect, GetData and Close on it.
/// </summary>
public abstract class BaseConnector : IConnector
{
    protected readonly ILogger<BaseConnector> Logger;
    protected readonly IMemoryCache Cache;
    protected readonly IBaseConnectorHelper BaseConnectorHelper;

    protected BaseConnector(ConnectorDTO connector, ILogger<BaseConnector> logger, IMemoryCache cache, IBaseConnectorHelper baseConnectorHelper)
    {
        ConnectorData = connector;
        Logger = logger;
        Cache = cache;
        BaseConnectorHelper = baseConnectorHelper;
    }

    public ConnectorDTO ConnectorData { get; }

    public int Id => ConnectorData.Id;

    public string Key => ConnectorTypesManager.GetKey(GetType());

    /// <summary>
    /// Connects with the connector's own properties.
    /// </summary>
    public Task<ConnectResult> Connect()
    {
        return Connect(ConnectorData.Properties);
    }

    protected abstract Task<ConnectResult> Connect(Dictionary<string, object> properties);

    public abstract Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure, List<QueryParameterDTO> queryParameters = null, int? pageIndex = null, int? pageAmount = null, List<string> orderBy = null);

    /// <summary>
    /// Connectors without files give none.
    /// </summary>
    public virtual Task<List<QueryFileDTO>> GetFiles(ConnectorDataStructureDTO connectorDataStructure, IEnumerable<FileColumnMapping> fileColumnMappings)
    {
        return Task.FromResult(new List<QueryFileDTO>());
    }

    /// <summary>
    /// Connectors that cannot delete answer false.
    /// </summary>
    public virtual Task<bool> DeleteData(ConnectorDataStructureDTO connectorDataStructure, List<Dictionary<string, object>> primaryKeyData)
    {
        return Task.FromResult(false);
    }

    public abstract void Close();
}
