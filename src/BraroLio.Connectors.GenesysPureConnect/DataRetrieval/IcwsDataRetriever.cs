/*
 * Polls the ICWS servers in a background loop. Each round finds a host that can create a CSRF
 * token, fetches skills, agents and workgroups into the shared PureConnectData, then starts a user
 * status watch and applies the responses. A host that works is kept for later rounds, and the
 * other hosts are tried in order only when it fails. Every round, successful or not, is followed
 * by a 3000 ms wait, and StopDataRetrieval ends the loop after that wait.
 */
using BraroLio.Connectors.GenesysPureConnect.Models;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Extensions;
using Microsoft.Extensions.Logging;

namespace BraroLio.Connectors.GenesysPureConnect.DataRetrieval
{
    public class IcwsDataRetriever
    {
        private readonly PureConnectData _pureConnectData;
        private readonly PureConnectApiCalls _pureConnectApiCalls;
        private readonly ConnectorDTO _connectorData;
        private readonly ILogger<BaseConnector> _logger;

        private CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Creates its own PureConnectApiCalls with the logger and writes into the caller's
        /// PureConnectData instance.
        /// </summary>
        public IcwsDataRetriever(ref PureConnectData pureConnectData, ConnectorDTO connectorData, ILogger<BaseConnector> logger)
        {
            _pureConnectApiCalls = new(logger);
            _pureConnectData = pureConnectData;
            _connectorData = connectorData;
            _logger = logger;
        }

        public void StartGetDataTask()
        {
            _logger.LogInformation("Starting ICWS get data task");
            // An earlier loop is cancelled and keeps its own token, so it ends after its delay
            // instead of polling alongside the new one.
            cts.Cancel();
            cts.Dispose();
            cts = new CancellationTokenSource();
            var token = cts.Token;
            Task.Factory.StartNew(async () => await GetIcwsData(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private async Task GetIcwsData(CancellationToken token)
        {
            // The "host" property holds hosts separated by semicolons, e.g. "a;b" gives ["a","b"].
            var hosts = ((Dictionary<string, object>)_connectorData.Properties)["host"].ToString().Split(';');
            var retryTimerInMs = 3000;
            // Empty at first, so the first round skips straight to trying every host.
            string host = "";

            while (!token.IsCancellationRequested)
            {
                try
                {
                    var csrfResults = false;

                    // Example: if host "a" fails, only "b" is tried in the loop below; if "b"
                    // succeeds it becomes the host for later rounds.
                    if (!host.IsNullOrEmpty())
                        csrfResults = await _pureConnectApiCalls.CreateGenesysCsrfToken(_connectorData.Properties, host);

                    if (!csrfResults)
                    {
                        foreach (string possibleHost in hosts)
                        {
                            if (possibleHost != host)
                            {
                                csrfResults = await _pureConnectApiCalls.CreateGenesysCsrfToken(_connectorData.Properties, possibleHost);

                                if (csrfResults)
                                {
                                    host = possibleHost;
                                    break;
                                }
                            }
                        }
                    }

                    if (!csrfResults)
                    {
                        _logger.LogError("None of the given hosts could create a CSRF token");
                        await Task.Delay(retryTimerInMs);
                        continue;
                    }

                    var configurationResults = await GetConfigurationData(host);

                    if (!configurationResults)
                    {
                        _logger.LogError("Something went wrong while retrieving the configuration data");
                        await Task.Delay(retryTimerInMs);
                        continue;
                    }

                    // A successful round waits as well, so data is refreshed about every 3 s plus
                    // the time the calls take.
                    await Task.Delay(retryTimerInMs);
                }
                catch (Exception ex)
                {
                    // A fault in one round is logged and the next round is tried after the delay.
                    _logger.LogError("The following error occured while retrieving the ICWS data: " + ex.Message);
                    await Task.Delay(retryTimerInMs);
                }
            }
        }

        /// <summary>
        /// In this function the skill data, agent data and workgroup data will be retrieved 
        /// from the genesys servers and data will be put into the specified in memory lists
        /// </summary>
        private async Task<bool> GetConfigurationData(string host)
        {
            // The three lists are fetched one after another, and all of them are fetched before
            // any is applied.
            var retrievedSkills = await _pureConnectApiCalls.GetListOfSkills(host);
            var retrievedAgents = await _pureConnectApiCalls.GetListOfAgents(host);
            var retrievedWorkgroups = await _pureConnectApiCalls.GetListOfWorkgroups(host);

            bool skillUpdated = _pureConnectData.UpdateSkillsList(retrievedSkills);
            bool agentUpdated = _pureConnectData.UpdateAgentsList(retrievedAgents);
            bool workgroupUpdated = _pureConnectData.UpdateWorkgroupList(retrievedWorkgroups);

            // If any list update reports false, user statuses are not requested and the whole
            // round is retried.
            if (!skillUpdated || !agentUpdated || !workgroupUpdated)
            {
                _logger.LogWarning("One of the lists has not been updated");
                return false;
            }

            return await UpdateUserStatuses(host);
        }

        /// <summary>
        /// Retrieves the current statusses of the agents from genesys servers
        /// </summary>
        private async Task<bool> UpdateUserStatuses(string host)
        {
            // The ids come from the agent keys just updated by GetConfigurationData.
            List<string> userIds = _pureConnectData.AgentData.Select(x => x.Key).ToList();
            var startUserStatusWatchResult = await _pureConnectApiCalls.StartUserStatusWatch(host, userIds);

            if (!startUserStatusWatchResult)
                return false;

            await Task.Delay(1000);
            var userStatusResponses = await _pureConnectApiCalls.GetUserStatusResponses(host);

            // An empty response list counts as a failure, just like a failed watch start.
            if (!userStatusResponses.Any())
                return false;

            return _pureConnectData.UpdateAgentStatus(userStatusResponses);
        }

        /// <summary>
        /// Only cancels the token; the running round finishes its calls and its delay before the
        /// loop sees the cancellation.
        /// </summary>
        public void StopDataRetrieval()
        {
            cts.Cancel();
        }
    }
}
