/*
 * Turns every skill in the shared PureConnectData.SkillData into a row and fills the DataTable
 * through the REST connector helper. Each row starts with zeros for the "ININ.Skill:" columns.
 * IceLibData values are laid over them, and start times and duration strings are converted to
 * TimeSpan. The service level and four agent counts are then added. The counts come from scanning
 * AgentData once per count for each skill, so the work grows with skills × agents. SL is computed
 * from the row after the overlay, so it reads whichever target values IceLibData supplied, or the
 * zero defaults.
 */
using BraroLio.Connectors.GenesysPureConnect.Interfaces;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BraroLio.Connectors.GenesysPureConnect.Models;

namespace BraroLio.Connectors.GenesysPureConnect.DataTableCreators
{
    public class SkillDataTableCreator
    {
        private readonly PureConnectData _pureConnectData;
        private readonly IRestConnectorHelper _restConnectorHelper;
        private readonly IDataTableCreatorHelper _dataTableCreatorHelper;

        public SkillDataTableCreator(ref PureConnectData pureConnectData, IRestConnectorHelper restConnectorHelper, IDataTableCreatorHelper dataTableCreatorHelper)
        {
            _pureConnectData = pureConnectData;
            _restConnectorHelper = restConnectorHelper;
            _dataTableCreatorHelper = dataTableCreatorHelper;
        }

        public DataTable CreateAndFillSkillDataTable(DataTable dataTable, ConnectorDataStructureDTO connectorDataStructure)
        {
            var rows = new List<Dictionary<string, object>>();

            foreach (var skillDataRow in _pureConnectData.SkillData)
            {
                var skillDataCell = GetDataDict(connectorDataStructure.DataStructure.Columns, skillDataRow.Value);
                skillDataCell.Add("id", skillDataRow.Value.Id);
                skillDataCell.Add("name", skillDataRow.Value.DisplayName);
                // When neither key is a column nor in IceLibData, ComputeServiceLevel finds them
                // missing and SL is 0. Zero defaults alone also give 0.
                skillDataCell.Add("SL", _dataTableCreatorHelper.ComputeServiceLevel(skillDataCell, "ININ.Skill:ServiceLevelTarget", "ININ.Skill:ServiceLevelMissedTarget"));
                skillDataCell.Add("activeSkillAgents", GetActiveSkillUsers(skillDataRow.Value.Id));
                skillDataCell.Add("availableSkillAgents", GetAvailableSkillUsers(skillDataRow.Value.Id));
                // skillDataRow.Value.Workgroups must not be null, because Intersect throws on a
                // null source once any agent is logged in.
                skillDataCell.Add("activeWorkgroupAgents", GetActiveWorkgroupUsers(skillDataRow.Value.Workgroups));
                skillDataCell.Add("availableWorkgroupAgents", GetAvailableWorkgroupUsers(skillDataRow.Value.Workgroups));

                rows.Add(skillDataCell);
            }

            return _restConnectorHelper.FillDataTable(rows, connectorDataStructure, dataTable);
        }

        private Dictionary<string, object> GetDataDict(List<BraroLio.Shared.Database.Models.Column> columns, Skill skill)
        {
            var iceLibData = skill.IceLibData;
            var defaultDataDict = _dataTableCreatorHelper.GetDefaultDataDict(columns, "ININ.Skill:");

            //In case of special rows step through below code, parse data to the right format and add to dict.
            foreach (var key in iceLibData.Keys)
            {
                // A value that will not parse falls back to TimeSpan.Zero. The continue inside the
                // switch skips to the next key, which here has the same effect as break.
                switch (key)
                {
                    case "ININ.Skill:LongestWaitingStartTime":
                        // The stored start time is replaced by the time elapsed since it, through
                        // GetTimeDifference, so the column shows how long the oldest interaction
                        // has waited.
                        if (!DateTime.TryParse(iceLibData[key].ToString(), out var longestWaitingStartTime))
                        {
                            defaultDataDict[key] = TimeSpan.Zero;
                            continue;
                        }

                        defaultDataDict[key] = _dataTableCreatorHelper.GetTimeDifference(longestWaitingStartTime);
                        break;
                    case "ININ.Skill:TotalWaitTime":
                    case "ININ.Skill:AverageSpeedOfAnswer":
                    case "ININ.Skill:LongestWaitingOfTheDay":
                        // These three keys arrive as duration strings, for example "00:01:30", and
                        // are stored as parsed TimeSpans.
                        if (!TimeSpan.TryParse(iceLibData[key].ToString(), out var timeSpan))
                        {
                            defaultDataDict[key] = TimeSpan.Zero;
                            continue;
                        }

                        defaultDataDict[key] = timeSpan;
                        break;
                    default:
                        defaultDataDict[key] = iceLibData[key];
                        break;
                }
            }

            return defaultDataDict;
        }

        private int GetActiveSkillUsers(string skillId) 
        {
            // Agents with a null Skills list are skipped. A match needs the exact skill id and a
            // logged-in agent.
            return _pureConnectData.AgentData.Where(agent => agent.Value.Skills != null && agent.Value.Skills.Contains(skillId) && agent.Value.LoggedIn).Count();
        }

        private int GetActiveWorkgroupUsers(List<string> skillWorkgroups)
        {
            // LoggedIn is checked first, so only logged-in agents need a non-null Workgroups list
            // for Intersect. An agent counts once even if it shares several workgroups with the
            // skill.
            return _pureConnectData.AgentData.Where(agent => agent.Value.LoggedIn && skillWorkgroups.Intersect(agent.Value.Workgroups).Any()).Count();
        }

        private int GetAvailableSkillUsers(string skillId)
        {
            // The status must equal "Available" exactly, with case-sensitive ordinal string
            // equality.
            return _pureConnectData.AgentData.Where(agent => agent.Value.Skills != null && agent.Value.Skills.Contains(skillId) && agent.Value.LoggedIn && agent.Value.Status == "Available").Count();
        }

        private int GetAvailableWorkgroupUsers(List<string> skillWorkgroups)
        {
            return _pureConnectData.AgentData.Where(agent => agent.Value.LoggedIn && agent.Value.Status == "Available" && skillWorkgroups.Intersect(agent.Value.Workgroups).Any()).Count();
        }
    }
}
