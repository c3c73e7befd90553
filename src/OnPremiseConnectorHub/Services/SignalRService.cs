/*
 * Keeps one SignalR connection from this on-premise hub to the cloud tenant and runs as a hosted
 * background service. ExecuteAsync registers the calls the cloud can make, then ConnectAsync
 * starts the connection, waits until the cloud confirms this instance as master and loads the
 * connector configuration through IConnectorService. After that, a one-second loop drains queued
 * log lines to the cloud. When the connection closes, all connectors are stopped and ConnectAsync
 * runs again after a random pause.
 */
using BraroLio.Shared.Cloudifiers;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Helpers;
using BraroLio.Shared.Interfaces.Wrappers;
using BraroLio.Shared.Models;
using BraroLio.Shared.Models.DTOs;
using BraroLio.Shared.Wrappers;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Data;

namespace OnPremiseConnectorHub.Services
{
    public class SignalRService : BackgroundService, ISignalRService
    {
        #region Fields        
        private readonly IServiceProvider _serviceProvider;
        private readonly HubConnection _hubConnection;
        private readonly ILogger<SignalRService> _logger;
        /// <summary>
        /// Filled by AddLog from any thread and drained only by the send loop in ExecuteAsync. A
        /// line leaves the queue only after the cloud has accepted it.
        /// </summary>
        private readonly ConcurrentQueue<LogLine> _logQueue;
        /// <summary>
        /// Set at the start of ExecuteAsync; until then it is the default token, which never
        /// cancels.
        /// </summary>
        private CancellationToken _cancellationToken;
        private readonly Random _random;
        /// <summary>
        /// Set true once StartAsync succeeds and reset to false by the Closed handler. ConnectAsync
        /// uses it to leave its start loop and to abandon the master wait after the connection
        /// drops.
        /// </summary>
        private bool _hubConnectionStarted;
        #endregion

        #region Constructor
        public SignalRService(ILogger<SignalRService> logger, IServiceProvider serviceProvider, IConfiguration configuration)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _logQueue = new ConcurrentQueue<LogLine>();
            _random = new Random();

            // Initialize SignalR connection
            string? baseUrl = configuration.GetValue<string>("BaseUrl");
            string? tenant = configuration.GetValue<string>("Tenant");
            string? apiKey = configuration.GetValue<string>("ApiKey");

            // The hub URL is built from the BaseUrl and Tenant settings, and every request carries
            // ApiKey in the x-api-key header; nothing here checks that these settings are present.
            _hubConnection = new HubConnectionBuilder()
                .WithUrl($"{baseUrl}/api/v1/tenant/{tenant}/hubs/cloudifier", options =>
                {
                    options.Headers.Add("x-api-key", apiKey);
                })
                .AddNewtonsoftJsonProtocol(options =>
                {
                    // The DataTable converter lets UpdateData send a DataTable as a hub argument
                    // through the Newtonsoft protocol.
                    options.PayloadSerializerSettings.Converters.Add(new DataTableJsonConverter(new JObjectWrapper()));
                })
                .Build();

            _hubConnection.KeepAliveInterval = TimeSpan.FromSeconds(15); // Send a ping every 15 seconds
            // If nothing arrives from the server within 30 seconds, the client treats the
            // connection as lost and raises Closed, which starts the reconnect path set up in
            // ExecuteAsync.
            _hubConnection.ServerTimeout = TimeSpan.FromSeconds(30); // Wait 30 seconds before timing out
        }
        #endregion

        #region Methods
        public async Task UpdateData(int connectorId, int connectorDataStructureId, DataTable data)
        {
            // While not connected, the update is dropped rather than buffered, and send errors are
            // ignored so they never reach the caller. UpdateDataJson and UpdateConnectorState
            // follow the same pattern.
            if (_hubConnection.State != HubConnectionState.Connected)
                return;

            try
            {
                await _hubConnection.InvokeAsync("UpdateData", connectorId, connectorDataStructureId, data, _cancellationToken);
            }
            catch (Exception)
            {
            }
        }

        public async Task UpdateDataJson(int connectorId, int connectorDataStructureId, string json)
        {
            if (_hubConnection.State != HubConnectionState.Connected)
                return;

            try
            {
                await _hubConnection.InvokeAsync("UpdateDataJson", connectorId, connectorDataStructureId, json, _cancellationToken);
            }
            catch (Exception)
            {
            }
        }

        public async Task UpdateConnectorState(int connectorId, ConnectorState state)
        {
            if (_hubConnection.State != HubConnectionState.Connected)
                return;

            try
            {
                await _hubConnection.InvokeAsync("UpdateConnectorState", connectorId, state, _cancellationToken);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false both when the cloud answers no and when the call cannot be made, so
        /// ConnectAsync keeps polling in either case.
        /// </summary>
        public async Task<bool> CheckIfMaster()
        {
            if (_hubConnection.State != HubConnectionState.Connected)
                return false;

            try
            {
                return await _hubConnection.InvokeAsync<bool>("CheckIfMaster", _cancellationToken);
            }
            catch (Exception)
            {

                return false;
            }
        }

        /// <summary>
        /// Only enqueues, so a log sink can call it without waiting on the network; ExecuteAsync
        /// sends the line later once connected.
        /// </summary>
        public async Task AddLog(LogLine logLine)
        {
            _logQueue.Enqueue(logLine);
        }

        #endregion

        #region Private methods
        /// <summary>
        /// Runs three phases in order. First it starts the connection, retrying every 30 seconds.
        /// Then it polls CheckIfMaster every 5 seconds. Finally it fetches the connector list with
        /// GetConfig and adds each connector locally, retrying every 5 seconds. This path loads
        /// connectors only after mastership is confirmed.
        /// </summary>
        private async Task ConnectAsync()
        {
            while (!_cancellationToken.IsCancellationRequested && !_hubConnectionStarted)
            {
                try
                {
                    await _hubConnection.StartAsync(_cancellationToken);

                    _hubConnectionStarted = true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Could not connect to Cloud");

                    await Task.Delay(30000, _cancellationToken);
                }
            }

            // Wait till current instance has been confirmed as master
            while (!_cancellationToken.IsCancellationRequested && !await CheckIfMaster())
            {
                // The Closed handler clears the flag and starts its own ConnectAsync, so this
                // older call returns instead of polling alongside it.
                if (!_hubConnectionStarted)
                    return;

                // Wait for 5 seconds
                await Task.Delay(5000, _cancellationToken);
            }

            var connectorService = _serviceProvider.GetRequiredService<IConnectorService>();

            // Try to get config from cloud, if failed retry in 5 seconds
            var configFetched = false;
            // The loop also ends when the connection is lost, leaving the fetch to the
            // ConnectAsync run that the Closed handler starts.
            while (!_cancellationToken.IsCancellationRequested && !configFetched && _hubConnection.State == HubConnectionState.Connected)
            {
                try
                {
                    IEnumerable<ConnectorDTO>? connectors = await _hubConnection.InvokeAsync<IEnumerable<ConnectorDTO>>("GetConfig", _cancellationToken);

                    _logger.LogInformation("Fetched configuration for connectors from Cloud");

                    // A null or empty list still counts as fetched: no connectors are added and
                    // the loop ends.
                    if (connectors != null && connectors.Any())
                    {
                        // Add connectors to local config
                        foreach (var connector in connectors)
                        {
                            await connectorService.AddOrUpdateConnector(connector);
                        }
                    }

                    configFetched = true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error while fetching config from Cloud");

                    await Task.Delay(5000, _cancellationToken);
                }
            }
        }

        /// <summary>
        /// The Closed callback and all hub handlers are registered before the first ConnectAsync,
        /// so they are in place as soon as the connection starts.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Saved in a field so the public methods and ConnectAsync, which take no token, share
            // the host's shutdown token.
            _cancellationToken = cancellationToken;

            var connectorService = _serviceProvider.GetRequiredService<IConnectorService>();

            // Add a hubConnection closing callback
            _hubConnection.Closed += async (error) =>
            {
                // Clearing the flag first makes any older ConnectAsync still waiting for master
                // return early.
                _hubConnectionStarted = false;

                _logger.LogError(error, "Connection to Cloud closed, stopping all connectors");

                // Drop all connections to local data sources
                await connectorService.StopAllConnectors();

                // Wait a random 15 to 45 seconds
                await Task.Delay(_random.Next(15000, 45000), _cancellationToken);

                await ConnectAsync();
            };

            // Add hub client functions
            _hubConnection.On<int, ConnectResult>("ConnectConnector", connectorService.ConnectConnector);
            _hubConnection.On("StopCurrentMaster", async () => { await StopCurrentMaster(connectorService); });
            // The request object is unpacked into separate arguments for GetData.
            _hubConnection.On<GetDataRequest, GetDataResult>("GetData", async (request) => await GetData(connectorService, request.ConnectorId, request.ConnectorDataStructureId, request.QueryParameters, request.PageIndex, request.PageAmount, request.OrderBy));
            _hubConnection.On<IEnumerable<ConnectorDTO>, ConfigUpdateResult>("AddOrUpdateConnectorInConfig", (addedConnectors) => TryAddOrUpdateConnectorInConfig(connectorService, addedConnectors));
            _hubConnection.On<IEnumerable<int>, ConfigUpdateResult>("RemoveConnectorFromConfig", (removedConnectorIds) => TryRemoveConnectorFromConfig(connectorService, removedConnectorIds));
            _hubConnection.On<int, IEnumerable<ConnectorDataStructureDTO>, ConfigUpdateResult>("AddOrUpdateConnectorDataStructureInConfig", (connectorId, addedConnectorDataStructures) => TryAddOrUpdateConnectorDataStructureInConfig(connectorService, connectorId, addedConnectorDataStructures));
            _hubConnection.On<int, IEnumerable<int>, ConfigUpdateResult>("RemoveConnectorDataStructureFromConfig", (connectorId, removedConnectorDataStructureIds) => TryRemoveConnectorDataStructureFromConfig(connectorService, connectorId, removedConnectorDataStructureIds));
            _hubConnection.On<int, ConnectorState>("SetPreferredConnectorState", (connectorId, state) => SetPreferredConnectorState(connectorService, connectorId, state));
            // AbortConnection only logs the description of the reason code; it does not stop
            // connectors or the connection.
            _hubConnection.On<CloudifierReasonCode>("AbortConnection", (reasonCode) =>
            {
                string reasonCodeDescription = CloudifierReasonCodesHelper.GetReasonCodeDescription(reasonCode);
                _logger.LogError(reasonCodeDescription);
            });

            try
            {
                await ConnectAsync();

                while (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(1000, cancellationToken);

                    if (_hubConnection.State == HubConnectionState.Connected)
                    {
                        // Send all new logs to the cloud
                        while (_logQueue.TryPeek(out LogLine? logLine))
                        {
                            try
                            {
                                await _hubConnection.InvokeAsync("AddLog", logLine, _cancellationToken);

                                _logQueue.TryDequeue(out _);
                            }
                            catch (Exception)
                            {
                                await Task.Delay(1000, cancellationToken);
                            }
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                _logger.LogInformation("SignalRService - Task canceled");
            }
            finally
            {
                _logger.LogInformation("SignalRService - Closing connection to cloud");
                // The nested finally makes DisposeAsync run even if StopAsync throws.
                try
                {
                    await _hubConnection.StopAsync();
                }
                finally
                {
                    await _hubConnection.DisposeAsync();
                    _logger.LogInformation("SignalRService - Connection to cloud closed");
                }
            }
        }

        /// <summary>
        /// Runs when the cloud calls StopCurrentMaster. It stops every local connector first and
        /// only then closes the hub connection.
        /// </summary>
        private async Task StopCurrentMaster(IConnectorService connectorService)
        {
            await connectorService.StopAllConnectors();
            await _hubConnection.StopAsync();
        }
        #endregion

        /// <summary>
        /// Only a missing connector is reported as ConnectorUnavailable. The data structure lookup
        /// result is passed to the connector as is, along with query parameters, paging and
        /// ordering, unchanged.
        /// </summary>
        private async Task<GetDataResult> GetData(
            IConnectorService connectorService, int connectorId, int connectorDataStructureId,
            List<QueryParameterDTO>? queryParameters = null,
            int? pageIndex = null, int? pageAmount = null,
            List<string>? orderBy = null)
        {
            var connector = connectorService.GetConnector(connectorId);
            if (connector == null)
            {
                return new GetDataResult(GetDataResultCode.ConnectorUnavailable);
            }

            var connectorDataStructure = connectorService.GetConnectorDataStructure(connectorId, connectorDataStructureId);

            return await connector.GetData(connectorDataStructure, queryParameters, pageIndex, pageAmount, orderBy);
        }

        /// <summary>
        /// Returns a failed result for a null or empty list. Otherwise it awaits each
        /// AddOrUpdateConnector in turn and reports Success without checking the bool each call
        /// returns.
        /// </summary>
        private async Task<ConfigUpdateResult> TryAddOrUpdateConnectorInConfig(IConnectorService connectorService, IEnumerable<ConnectorDTO>? addedConnectors)
        {
            if (addedConnectors == null || !addedConnectors.Any())
                return new ConfigUpdateResult() { Success = false, ErrorMessage = $"The to be added connectors list is empty" };

            foreach (var addedConnector in addedConnectors)
            {
                await connectorService.AddOrUpdateConnector(addedConnector);
                _logger.LogInformation($"Connector with id {addedConnector.Id} added or updated in config");
            }

            _logger.LogInformation("Connectors configuration updated from Cloud");

            return new ConfigUpdateResult() { Success = true };
        }

        /// <summary>
        /// Uses the same empty-list rule as adding connectors.
        /// </summary>
        private ConfigUpdateResult TryRemoveConnectorFromConfig(IConnectorService connectorService, IEnumerable<int>? removedConnectorIds)
        {
            if (removedConnectorIds == null || !removedConnectorIds.Any())
                return new ConfigUpdateResult() { Success = false, ErrorMessage = $"The to be removed connectors list is empty" };

            foreach (var removedConnectorId in removedConnectorIds)
            {
                // Not awaited, so Success is reported whether or not the removal succeeds.
                connectorService.RemoveConnector(removedConnectorId);
                _logger.LogInformation($"Connector with id {removedConnectorId} removed from config");
            }

            _logger.LogInformation("Connectors configuration updated from Cloud");

            return new ConfigUpdateResult() { Success = true };
        }

        /// <summary>
        /// Every item is applied to the single connectorId. The bool from each call is not checked,
        /// so Success means only that the list was non-empty.
        /// </summary>
        private ConfigUpdateResult TryAddOrUpdateConnectorDataStructureInConfig(IConnectorService connectorService, int connectorId, IEnumerable<ConnectorDataStructureDTO>? addedConnectorDataStructures)
        {
            if (addedConnectorDataStructures == null || !addedConnectorDataStructures.Any())
                return new ConfigUpdateResult() { Success = false, ErrorMessage = $"The to be added connector datastructures list is empty" };

            foreach (var addedConnectorDataStructure in addedConnectorDataStructures)
            {
                connectorService.AddOrUpdateConnectorDataStructure(connectorId, addedConnectorDataStructure);
                _logger.LogInformation($"Connector datastructure with id {addedConnectorDataStructure.Id} added or updated in config");
            }

            _logger.LogInformation("Connectors configuration updated from Cloud");

            return new ConfigUpdateResult() { Success = true };
        }

        /// <summary>
        /// Every id is removed from the single connectorId, and Success again means only that the
        /// list was non-empty.
        /// </summary>
        private ConfigUpdateResult TryRemoveConnectorDataStructureFromConfig(IConnectorService connectorService, int connectorId, IEnumerable<int>? removedConnectorDataStructureIds)
        {
            if (removedConnectorDataStructureIds == null || !removedConnectorDataStructureIds.Any())
                return new ConfigUpdateResult() { Success = false, ErrorMessage = $"The to be removed connector datastructures list is empty" };

            foreach (var removedConnectorDataStructureId in removedConnectorDataStructureIds)
            {
                connectorService.RemoveConnectorDataStructure(connectorId, removedConnectorDataStructureId);
                _logger.LogInformation($"Connector datastructure with id {removedConnectorDataStructureId} removed from config");
            }

            _logger.LogInformation("Connectors configuration updated from Cloud");

            return new ConfigUpdateResult() { Success = true };
        }

        /// <summary>
        /// New and Broken both trigger a restart, and Stopped triggers a stop. Any other state
        /// changes nothing, but the log line below is still written. The restart and stop calls are
        /// not awaited, so this returns before they finish.
        /// </summary>
        private void SetPreferredConnectorState(IConnectorService connectorService, int connectorId, ConnectorState state)
        {
            switch (state)
            {
                case ConnectorState.New:
                case ConnectorState.Broken:
                    {
                        connectorService.RestartConnector(connectorId);
                        break;
                    }
                case ConnectorState.Stopped:
                    {
                        connectorService.StopConnector(connectorId);
                        break;
                    }
            }

            _logger.LogInformation("Change status for connector with id {id}", connectorId);
        }
    }
}
