/*
 * Manages connectors: gets a running one by id and creates one from its data with a logger. It
 * also stops a connector, or stops and removes it, returning a bool.
 */
using BraroLio.Shared.Connectors;
using BraroLio.Shared.DTOs;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace BraroLio.Shared.Interfaces;

public interface IConnectorService
{
    IConnector GetRunningConnector(int id);
    Task<IConnector> CreateConnector(ConnectorDTO connectorData, ILogger<BaseConnector> logger);
    bool StopConnector(int id);
    bool StopAndRemoveConnector(int id);
}
