/*
 * Turns every agent in the shared PureConnectData.AgentData into one row dictionary and passes the
 * rows to the REST connector helper to fill the given DataTable. Each row is seeded with a zero
 * for every structure column whose original name contains "ININ.Agent:". The agent's IceLibData
 * values are laid over those zeros, and fixed keys for identity, login, status, notes, time in
 * status, media types, skills and workgroups are added last. Rows keep the enumeration order of
 * AgentData.
 */
using BraroLio.Connectors.GenesysPureConnect.Interfaces;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Interfaces;
using System.Collections.Generic;
using System.Data;
using BraroLio.Connectors.GenesysPureConnect.Models;

namespace BraroLio.Connectors.GenesysPureConnect.DataTableCreators
{
    public class AgentDataTableCreator
    {
        private readonly PureConnectData _pureConnectData;
        private readonly IRestConnectorHelper _restConnectorHelper;
        private readonly IDataTableCreatorHelper _dataTableCreatorHelper;

        public AgentDataTableCreator(ref PureConnectData pureConnectData, IRestConnectorHelper restConnectorHelper, IDataTableCreatorHelper dataTableCreatorHelper)
        {
            _pureConnectData = pureConnectData;
            _restConnectorHelper = restConnectorHelper;
            _dataTableCreatorHelper = dataTableCreatorHelper;
        }

        public DataTable CreateAndFillAgentDataTable(DataTable dataTable, ConnectorDataStructureDTO connectorDataStructure)
        {
            var rows = new List<Dictionary<string, object>>();

            foreach(var agentDataRow in _pureConnectData.AgentData)
            {
                // Dictionary.Add throws if IceLibData already holds a key such as "id" or
                // "status", so the raw IceLibData keys must stay distinct from the fixed names
                // added below.
                Dictionary<string, object> agentDataCell = GetDataDict(connectorDataStructure.DataStructure.Columns, agentDataRow.Value);
                agentDataCell.Add("id", agentDataRow.Value.Id);
                agentDataCell.Add("name", agentDataRow.Value.DisplayName);
                agentDataCell.Add("loggedIn", agentDataRow.Value.LoggedIn);
                agentDataCell.Add("status", agentDataRow.Value.Status);
                agentDataCell.Add("notes", agentDataRow.Value.Notes);
                // A StatusChanged left at default(DateTime) yields TimeSpan.Zero rather than the
                // time elapsed since year 1.
                agentDataCell.Add("timeInStatus", _dataTableCreatorHelper.GetTimeDifference(agentDataRow.Value.StatusChanged));
                agentDataCell.Add("types", agentDataRow.Value.MediaTypes);

                agentDataCell.Add("skills", agentDataRow.Value.Skills);             //Currently saved as list.
                agentDataCell.Add("workgroups", agentDataRow.Value.Workgroups);     //Currently saved as list.

                rows.Add(agentDataCell);
            }

            return _restConnectorHelper.FillDataTable(rows, connectorDataStructure, dataTable);
        }

        /// <summary>
        /// Uses the indexer rather than Add, so IceLibData values replace the zero defaults, and
        /// keys with no matching column are still added to the row. IceLibData must not be null.
        /// </summary>
        private Dictionary<string, object> GetDataDict(List<BraroLio.Shared.Database.Models.Column> columns, Agent agent)
        {
            var iceLibData = agent.IceLibData;
            var defaultDataDict = _dataTableCreatorHelper.GetDefaultDataDict(columns, "ININ.Agent:");

            foreach (var key in iceLibData.Keys)
            {
                defaultDataDict[key] = iceLibData[key];
            }

            return defaultDataDict;
        }
    }
}
