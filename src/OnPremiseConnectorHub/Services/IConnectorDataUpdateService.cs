/*
 * Declares a per-connector update task that takes a caller-supplied DI scope, one connector's
 * settings and a cancellation token.
 */
using BraroLio.Shared;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Models.DTOs;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;

namespace OnPremiseConnectorHub.Services
{
    public interface IConnectorDataUpdateService
    {
        Task ConnectorDataUpdateThread(IServiceScope scope, ConnectorDTO connectorData, CancellationToken cancellationToken);
    }
}
