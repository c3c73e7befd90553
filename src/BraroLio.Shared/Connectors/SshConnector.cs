using BraroLio.Shared.DTOs;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using System.Collections.Concurrent;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models.DTOs;

namespace BraroLio.Shared.Connectors
{
    /// <summary>
    /// Base for connectors that reach a device over SSH. Data requests go through one queue and are
    /// run one at a time by a single consumer task, and each caller is matched to its result by
    /// request id.
    /// </summary>
    public abstract class SshConnector : BaseConnector
    {
        protected SshClient _sshClient;

        private CancellationTokenSource _queueThreadCts;
        private BlockingCollection<SshConnectorDataRequest> _queue;
        /// <summary>
        /// Multicast delegate that holds one handler per request still waiting for its result. As an
        /// event its += and -= are atomic, so a caller subscribing while the consumer unsubscribes
        /// another handler loses neither.
        /// </summary>
        private event Action<SshConnectorDataResponse> OnDataReceived;

        // Struct representing data to be queued
        private struct SshConnectorDataRequest
        {
            public Guid RequestId { get; set; }
            public ConnectorDataStructureDTO ConnectorDataStructureDTO { get; set; }
        }

        // Struct representing a queued response
        private struct SshConnectorDataResponse
        {
            public Guid RequestId { get; set; }
            public GetDataResult Result { get; set; }
        }

        /// <summary>
        ///     Gets one data from the device
        /// </summary>
        public abstract Task<GetDataResult> GetDataSsh(ConnectorDataStructureDTO connectorDataStructureDTO);

        /// <summary>
        ///     Base constructor for SSH connectors
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="logger"></param>
        protected SshConnector(ConnectorDTO connector, ILogger<BaseConnector> logger, IMemoryCache cache, IBaseConnectorHelper baseConnectorHelper) : base(connector, logger, cache, baseConnectorHelper)
        {
        }

        /// <summary>
        ///     Turns off queue processing and disconnects the SSH client
        /// </summary>
        public override void Close()
        {
            // Turns off queue processing
            _queueThreadCts?.Cancel();

            // Disconnects client and disposes of the instance
            if (_sshClient != null)
            {
                // Disconnects the SSH client if it's still connected
                if (_sshClient.IsConnected)
                {
                    _sshClient.Disconnect();

                    Logger.LogInformation("{ConnectorType} {ConnectorId} - SSH Client disconnected", ConnectorData.Type, Id);
                }

                // Disposes of the SSH client
                _sshClient.Dispose();
                // Setting the field to null makes a second Close skip the disconnect and dispose.
                _sshClient = null;
            }
        }

        /// <summary>
        ///     Connect to the ssh server using the credentials from the connector
        /// </summary>
        /// <returns></returns>
        protected override Task<ConnectResult> Connect(Dictionary<string, object> properties)
        {
            // All three keys must be present. A value that is not a string becomes null through
            // the as casts below.
            if (!properties.ContainsKey("host") || !properties.ContainsKey("username") || !properties.ContainsKey("password"))
            {
                Logger.LogError("{ConnectorType} {ConnectorId} - Requires at least a host, username and password variable", ConnectorData.Type, Id);
                return Task.FromResult(new ConnectResult {Connected = false, ErrorMessage = $"{ConnectorData.Type} {Id} - Requires at least a host, username and password variable"});
            }

            var host = properties["host"] as string;
            var username = properties["username"] as string;
            var password = properties["password"] as string;

            var authenticationMethod = new PasswordAuthenticationMethod(username, password);
            var connectionInfo = new ConnectionInfo(host, username, authenticationMethod);

            Logger.LogInformation("{ConnectorType} {ConnectorId} - Connecting with {Host}", ConnectorData.Type, Id, host);

            try
            {
                // A client from an earlier connect is released before it is replaced.
                _sshClient?.Dispose();
                _sshClient = new SshClient(connectionInfo);
                _sshClient.Connect();

                Logger.LogInformation("{ConnectorType} {ConnectorId} - Connection succeeded", ConnectorData.Type, Id);

                // Create the queue and start consumer task, unless a consumer from an earlier
                // connect still runs: a reconnect keeps its queue, so requests waiting in it are
                // still answered, and one consumer stays.
                if (_queueThreadCts == null || _queueThreadCts.IsCancellationRequested)
                {
                    _queue = new BlockingCollection<SshConnectorDataRequest>();
                    // A fresh token source is made after Close, because a cancelled one cannot be
                    // reused.
                    _queueThreadCts = new CancellationTokenSource();

                    // The consumer runs in the background, and Connect returns without waiting for
                    // it. It stops when _queueThreadCts is cancelled in Close.
                    Task.Factory.StartNew(async () => { await ConsumeQueue(_queueThreadCts.Token); }, _queueThreadCts.Token);
                }

                return Task.FromResult(new ConnectResult {Connected = true});
            }
            catch (Exception ex)
            {
                _sshClient?.Dispose();
                _sshClient = null;
                Logger.LogError(ex, "{ConnectorType} {ConnectorId} - SSH Client could not connect with the provided parameters", ConnectorData.Type, Id);
                return Task.FromResult(new ConnectResult {Connected = false, ErrorMessage = $"{ConnectorData.Type} {Id} - SSH Client could not connect with the provided parameters"});
            }
        }

        /// <summary>
        ///     Consumes the queue (in series) while the connector is open
        /// </summary>
        public async Task ConsumeQueue(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // An infinite timeout waits until an item arrives. Cancelling the token makes TryTake
                // throw OperationCanceledException, which ends the loop.
                if (_queue.TryTake(out var sshConnectorDataRequest, Timeout.Infinite, token))
                {
                    // Requests are awaited in turn, so GetDataSsh never runs for two requests at
                    // the same time from this loop.
                    // A request that throws gets a failure, and the loop goes on with the next.
                    GetDataResult data;
                    try
                    {
                        data = await GetDataSsh(sshConnectorDataRequest.ConnectorDataStructureDTO);
                    }
                    catch (Exception ex)
                    {
                        data = new GetDataResult(GetDataResultCode.Failure, ErrorMessage: $"Data retrieval failed with the following error: {ex.Message}");
                    }
                    OnDataReceived?.Invoke(new SshConnectorDataResponse
                    {
                        RequestId = sshConnectorDataRequest.RequestId,
                        Result = data
                    });
                }
            }
        }

        // Queues one additional data retrieval process for Polling ConnectorDataStructures
        public override Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure, List<QueryParameterDTO> queryParameters = null, int? pageIndex = null, int? pageAmount = null, List<string> orderBy = null)
        {
            // Check if there is another query for the same ConnectorDataStructure, return if true
            if (connectorDataStructure.Type == Shared.Database.Models.DataRetrievalType.Polling &&
                _queue.Any(x => x.ConnectorDataStructureDTO.Id == connectorDataStructure.Id && x.ConnectorDataStructureDTO.Type == Shared.Database.Models.DataRetrievalType.Polling))
            {
                // A duplicate polling request gets Failure at once and is not queued.
                return Task.FromResult(new GetDataResult(GetDataResultCode.Failure));
            }

            var requestId = Guid.NewGuid();
            // Continuations run asynchronously so a caller's code after await does not run on the
            // consumer loop inside the Invoke call, which would hold up the next queued request.
            var tcs = new TaskCompletionSource<GetDataResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Create a CancellationTokenSource with a 60-second timeout
            var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var cancellationToken = timeoutCts.Token;

            // After 60 seconds the caller's task is cancelled. Because TrySetResult is used, a
            // result that arrives later is ignored.
            cancellationToken.Register(() => tcs.TrySetCanceled());

            // Subscribe to the response
            OnDataReceived += HandleResponse;

            // Queue operation
            _queue.TryAdd(new SshConnectorDataRequest
            {
                RequestId = requestId,
                ConnectorDataStructureDTO = connectorDataStructure
            });

            return tcs.Task;

            // Every pending request has its own handler on OnDataReceived, so each response
            // reaches all of them, and only the handler whose id matches completes its task.
            void HandleResponse(SshConnectorDataResponse response)
            {
                if (response.RequestId != requestId)
                    return; // Not our response, ignore

                // Unsubscribe after receiving the result
                OnDataReceived -= HandleResponse;

                tcs.TrySetResult(response.Result);
                timeoutCts.Dispose();
            }
        }

    }
}
