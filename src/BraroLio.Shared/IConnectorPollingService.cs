/*
 * Contract for polling connectors. It starts the service, updates connector data, and starts or
 * stops polling for the given connectors or all of them.
 */
using BraroLio.Shared.DTOs;
using System.Threading.Tasks;

namespace BraroLio.Shared
{
    public interface IConnectorPollingService
    {
        Task StartAsync();
        Task UpdateConnectors(params ConnectorDTO[] connectorData);
        void StartPollingConnectors(params ConnectorDTO[] connectorsData);
        void StopPollingConnectors(params int[] connectorsIds);
        void StopAllPollingConnectors();
    }
}
