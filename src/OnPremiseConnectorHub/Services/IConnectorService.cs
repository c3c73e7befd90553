/*
 * Declares the operations used to manage local connectors by id. These cover look-up, adding,
 * updating and removing connectors and their data structures, and connecting, stopping and
 * restarting them. In SignalRService they serve the cloud's configuration and control calls.
 */
using BraroLio.Shared;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.DTOs;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Collections.Concurrent;

namespace OnPremiseConnectorHub.Services
{
    public interface IConnectorService
    {
        /// <summary>
        /// Returns null when no connector with that id is held, and SignalRService.GetData then
        /// reports ConnectorUnavailable.
        /// </summary>
        IConnector? GetConnector(int id);
        Task<bool> AddOrUpdateConnector(ConnectorDTO connectorData);
        Task<bool> RemoveConnector(int connectorId);
        ConnectorDataStructureDTO GetConnectorDataStructure(int connectorId, int connectorDataStructureId);
        bool AddOrUpdateConnectorDataStructure(int connectorId, ConnectorDataStructureDTO connectorDataStructure);
        bool RemoveConnectorDataStructure(int connectorId, int connectorDataStructureId);
        Task<ConnectResult> ConnectConnector(int connectorId);
        Task<bool> StopConnector(int connectorId);
        Task StopAllConnectors();
        Task<bool> RestartConnector(int connectorId);
    }
}
