/*
 * Builds one row per workgroup in the shared PureConnectData and hands the rows to FillDataTable
 * along with the given DataTable. Each row starts as the "ININ.Workgroup:" column defaults, with
 * the server statistics merged over them. The fixed keys id, name and types are added next, and SL
 * last, because ComputeServiceLevel reads the merged statistics from the same dictionary.
 */
using BraroLio.Connectors.GenesysPureConnect.DataTableCreators;
using BraroLio.Connectors.GenesysPureConnect.Interfaces;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Interfaces;
using System.Collections.Generic;
using System.Data;
using BraroLio.Connectors.GenesysPureConnect.Models;

namespace BraroLio.Connectors.GenesysPureConnect.DataTableCreators
{
    public class WorkgroupDataTableCreator
    {
        private readonly PureConnectData _pureConnectData;
        private readonly IRestConnectorHelper _restConnectorHelper;
        private readonly IDataTableCreatorHelper _dataTableCreatorHelper;

        public WorkgroupDataTableCreator(ref PureConnectData pureConnectData, IRestConnectorHelper restConnectorHelper, IDataTableCreatorHelper dataTableCreatorHelper)
        {
            _pureConnectData = pureConnectData;
            _restConnectorHelper = restConnectorHelper;
            _dataTableCreatorHelper = dataTableCreatorHelper;
        }

        /// <summary>
        /// SL is added after the statistics have been merged into the row, so it is computed from
        /// those values.
        /// </summary>
        public DataTable CreateAndFillWorkgroupDataTable(DataTable dataTable, ConnectorDataStructureDTO connectorDataStructure)
        {
            var rows = new List<Dictionary<string, object>>();

            // Only the dictionary values are used, so rows come in the dictionary's enumeration
            // order and the key plays no part.
            foreach (var workgroupDataRow in _pureConnectData.WorkgroupData)
            {
                Dictionary<string, object> workgroupDataCell = GetDataDict(connectorDataStructure.DataStructure.Columns, workgroupDataRow.Value);
                // Add throws on a duplicate key, so a server statistic already named "id", "name",
                // "types" or "SL" would stop the whole table from being built.
                workgroupDataCell.Add("id", workgroupDataRow.Value.Id);
                workgroupDataCell.Add("name", workgroupDataRow.Value.DisplayName);
                workgroupDataCell.Add("types", workgroupDataRow.Value.Types);

                // The statistic names passed here must match the server keys exactly, including
                // the "ININ.Workgroup:" prefix, or ComputeServiceLevel sees only the defaults.
                workgroupDataCell.Add("SL", _dataTableCreatorHelper.ComputeServiceLevel(workgroupDataCell, "ININ.Workgroup:ServiceLevelTarget", "ININ.Workgroup:ServiceLevelMissedTarget"));

                rows.Add(workgroupDataCell);
            }

            return _restConnectorHelper.FillDataTable(rows, connectorDataStructure, dataTable);
        }

        /// <summary>
        /// Server keys overwrite the defaults one by one, and keys that have no matching column are
        /// added too.
        /// </summary>
        private Dictionary<string, object> GetDataDict(List<Column> columns, Workgroup workgroup)
        {
            var iceLibData = workgroup.IceLibData;
            var defaultDataDict = _dataTableCreatorHelper.GetDefaultDataDict(columns, "ININ.Workgroup:");

            foreach (var key in iceLibData.Keys)
            {
                // For the Longest* statistics the value from the server is ignored. The time is
                // computed instead from workgroup.CurrentLongestWaitingDate under the same key,
                // and becomes zero when there is no date.
                switch (key)
                {
                    case "ININ.Workgroup:LongestWaitTime":
                    case "ININ.Workgroup:LongestTalkTime":
                    case "ININ.Workgroup:LongestAvailable":
                    case "ININ.Workgroup:LongestOnHoldTime":
                    case "ININ.Workgroup:LongestInboundACDInteraction":
                    case "ININ.Workgroup:LongestNonACDInteraction":
                    case "ININ.Workgroup:LongestOutboundACDInteraction":
                        defaultDataDict[key] = _dataTableCreatorHelper.GetLongestWaitTime(workgroup, key);
                        break;
                    default:
                        // Other statistics are stored exactly as the server sent them, with no
                        // parsing into TimeSpan as the Skill creator does.
                        defaultDataDict[key] = iceLibData[key];
                        break;
                }
            }

            return defaultDataDict;
        }
    }
}
