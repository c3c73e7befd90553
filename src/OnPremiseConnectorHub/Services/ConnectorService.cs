/*
 * Keeps the hub's connectors in memory and drives their lifecycle. Two dictionaries keyed by
 * connector id hold the definitions received and the live connector objects built from them; a
 * definition can exist without a live connector when its type is unknown or construction failed.
 * Connectors are created by reflection from the type list in ConnectorTypesManager, and each stop
 * reports its state through the SignalR service. Data structure edits change the stored definition
 * object in place.
 */
using BraroLio.Shared.Connectors;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OnPremiseConnectorHub.Services
{
    /// <summary>
    /// Pairs a thread with the token source that can cancel it.
    /// </summary>
    public struct DataUpdateThread
    {
        public Thread Thread { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; set; }
    }

    public class ConnectorService : IConnectorService
    {
        private readonly ILogger<ConnectorService> _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ISignalRService _signalRService;
        private readonly ConnectorTypesManager _connectorTypesManager;
        private readonly IBaseConnectorHelper _baseConnectorHelper;
        private readonly IMemoryCache _cache;

        /// <summary>
        /// Live connectors by id; an entry exists only until the connector is stopped.
        /// </summary>
        private ConcurrentDictionary<int, IConnector> _currentConnectors = new ();
        /// <summary>
        /// Last definition received for each id; kept after a stop so RestartConnector can rebuild
        /// the connector.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConnectorDTO> _connectorDataDict = new();

        public ConnectorService(IServiceProvider serviceProvider, ConnectorTypesManager connectorTypesManager, IBaseConnectorHelper baseConnectorHelper, IMemoryCache cache, ISignalRService signalRService)
        {
            _serviceProvider = serviceProvider;

            // The logger factory is a host-wide singleton, so it stays usable after this scope is
            // disposed.
            using var scope = _serviceProvider.CreateScope();
            _loggerFactory = scope.ServiceProvider.GetRequiredService<ILoggerFactory>();
            _logger = _loggerFactory.CreateLogger<ConnectorService>();
            _connectorTypesManager = connectorTypesManager;
            _baseConnectorHelper = baseConnectorHelper;
            _cache = cache;
            _signalRService = signalRService;
        }

        public IConnector GetConnector(int id)
        {
            var result = _currentConnectors.TryGetValue(id, out var connector);
            if (!result) {
                return null;
            }
            return connector;
        }

        public async Task<bool> AddOrUpdateConnector(ConnectorDTO connectorData)
        {
            try
            {
                // Any running connector with this id is closed and removed first, which sends
                // Stopping and Inactive; with none running only Inactive is sent.
                await StopConnector(connectorData.Id);
                // The definition is stored before construction, so it stays even when creation
                // below fails, and a later restart can retry it.
                _connectorDataDict.AddOrUpdate(connectorData.Id, connectorData, (index, oldConnectorData) => connectorData);
                
                var newConnector = await CreateConnectorObject(connectorData);
                if (newConnector == null)
                {
                    return false;
                }

                _currentConnectors.AddOrUpdate(connectorData.Id, newConnector, (index, oldConnector) => newConnector);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the first ConnectorTypesManager entry whose Key equals the definition's Type and
        /// instantiates its Type; that class needs a public constructor taking the definition, a
        /// logger, the memory cache and the connector helper in that order, or Activator throws.
        /// Returns null when no entry or no Type matches.
        /// </summary>
        private async Task<IConnector> CreateConnectorObject(ConnectorDTO connectorData) {
            
            IConnector connector = null;

            var typeLogger = _loggerFactory.CreateLogger<BaseConnector>();
            var connectorType = _connectorTypesManager.ConnectorTypes.FirstOrDefault(x => x.Key == connectorData.Type);
            if (connectorType != null && connectorType.Type != null) {
                connector = (IConnector)Activator.CreateInstance(connectorType.Type, connectorData, typeLogger, _cache, _baseConnectorHelper);
            }
            
            if (connector == null)
            {
                return null;
            }

            return connector;
        }

        /// <summary>
        /// Reports failure with a message instead of throwing when no live connector exists for the
        /// id, for example after a failed creation or a stop.
        /// </summary>
        public async Task<ConnectResult> ConnectConnector(int connectorId) {
            var result = _currentConnectors.TryGetValue(connectorId, out var connector);

            if (!result)
            {
                return new ConnectResult()
                {
                    Connected = false,
                    ErrorMessage = $"Connector with ID {connectorId} has not been retrieved from the cloud"
                };
            }

            return await connector.Connect();
        }

        public async Task<bool> RemoveConnector(int connectorId)
        {
            try
            {
                // The definition is removed before stopping, so RestartConnector can no longer
                // rebuild this connector.
                var connectorDataDeleted = _connectorDataDict.TryRemove(connectorId, out var data);
                var connectorDeleted = await StopConnector(connectorId);

                // True only if both existed: a definition whose connector was never created or
                // already stopped is still removed, but false is returned.
                return connectorDeleted && connectorDataDeleted;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return false;
            }
        }

        public ConnectorDataStructureDTO GetConnectorDataStructure(int connectorId, int connectorDataStructureId)
        {
            var result = _connectorDataDict.TryGetValue(connectorId, out var connectorData);
            if (!result) {
                return null;
            }
            var connectorDataStructure = connectorData.ConnectorDataStructures.FirstOrDefault(x => x.Id == connectorDataStructureId);
            if (connectorDataStructure == null)  {
                return null;
            }
            return connectorDataStructure;
        }

        /// <summary>
        /// Replaces the structure with the same id or appends it. With ids 1 and 2 stored, updating
        /// 2 filters to a new list holding 1 and appends the new 2 at the end; adding 3 appends to
        /// the existing list object. Returns false for an unknown connector or when an exception is
        /// caught.
        /// </summary>
        public bool AddOrUpdateConnectorDataStructure(int connectorId, ConnectorDataStructureDTO connectorDataStructure)
        {
            try
            {
                var result = _connectorDataDict.TryGetValue(connectorId, out var connectorData);
                if (!result) {
                    return false;
                }

                var connectorDataStructures = connectorData.ConnectorDataStructures;
                if (connectorData.ConnectorDataStructures.Any(x => x.Id == connectorDataStructure.Id)) {
                    connectorDataStructures = connectorData.ConnectorDataStructures.Where(x => x.Id != connectorDataStructure.Id).ToList();
                }                
                connectorDataStructures.Add(connectorDataStructure);
                connectorData.ConnectorDataStructures = connectorDataStructures;

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Also returns true when no structure had the id, since the filtered copy then holds the
        /// same items.
        /// </summary>
        public bool RemoveConnectorDataStructure(int connectorId, int connectorDataStructureId)
        {
            try
            {
                var result = _connectorDataDict.TryGetValue(connectorId, out var connectorData);
                if (!result) {
                    return false;
                }

                var connectorDataStructures = connectorData.ConnectorDataStructures.Where(x => x.Id != connectorDataStructureId).ToList();
                connectorData.ConnectorDataStructures = connectorDataStructures;

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Closes and removes the live connector and reports Stopping, then Inactive. When none is
        /// running it still reports Inactive and returns false, so callers that stop first, such as
        /// AddOrUpdateConnector, still publish a state.
        /// </summary>
        public async Task<bool> StopConnector(int connectorId)
        {
            var result = _currentConnectors.TryGetValue(connectorId, out var connector);
            if (!result) {
                await _signalRService.UpdateConnectorState(connectorId, ConnectorState.Inactive);
                return false;
            }

            await _signalRService.UpdateConnectorState(connectorId, ConnectorState.Stopping);
            connector.Close();
            var connectorDeleted = _currentConnectors.TryRemove(connectorId, out var data);
            await _signalRService.UpdateConnectorState(connectorId, ConnectorState.Inactive);

            return connectorDeleted;
        }

        /// <summary>
        /// Stops connectors one at a time; enumerating a ConcurrentDictionary tolerates the
        /// removals StopConnector makes during the loop.
        /// </summary>
        public async Task StopAllConnectors()
        {
            foreach (var connector in _currentConnectors)
            {
                var connectorId = connector.Key;
                await StopConnector(connectorId);
            }
        }

        /// <summary>
        /// Stops any live connector and rebuilds it from its stored definition; an exception from
        /// construction is not caught here and reaches the caller.
        /// </summary>
        public async Task<bool> RestartConnector(int connectorId) {
            var result = _currentConnectors.TryGetValue(connectorId, out var connector);
            if(result) {
                // StopConnector reports Stopping again, so a restart sends Stopping twice before
                // Inactive.
                await _signalRService.UpdateConnectorState(connectorId, ConnectorState.Stopping);
                await StopConnector(connectorId);
            }

            // The connector is rebuilt from the stored definition. Without a definition, or for a
            // type that no module holds, nothing is created, but true is still returned.
            var connectorDataFound = _connectorDataDict.TryGetValue(connectorId, out var connectorData);
            if(connectorDataFound) {
                var newConnector = await CreateConnectorObject(connectorData);
                if (newConnector != null)
                    _currentConnectors.AddOrUpdate(connectorData.Id, newConnector, (index, oldConnector) => newConnector);
            }

            return true;
        }
    }
}
