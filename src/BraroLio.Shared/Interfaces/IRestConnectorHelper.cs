using BraroLio.Shared.DTOs;
using System.Data;

namespace BraroLio.Shared.Interfaces;
/// <summary>
/// Helpers that check REST connector settings and copy dictionary-shaped records into a DataTable
/// according to a connector data structure.
/// </summary>
public interface IRestConnectorHelper
{
    /// <summary>
    /// Checks if the given dictionary contains all needed OAuth 2.0 properties.
    /// </summary>
    /// <param name="properties">Dictionary to check.</param>
    /// <returns>True if all needed properties are present, false otherwise.</returns>
    bool ContainsAllNeededOAuth2Properties(Dictionary<string, object> properties);

    /// <summary>
    /// Checks if the given dictionary contains all additional properties that are required within the dictionary version string.
    /// </summary>
    /// <param name="properties">Dictionary to check.</param>
    /// <param name="necessaryAdditionalProperties">List of additional properties that need to be present within the dictionary.</param>
    /// <returns>True if all additional properties are present, false otherwise.</returns>
    bool ContainsAllAdditionalProperties(Dictionary<string, object> properties, List<string> necessaryAdditionalProperties);

    /// <summary>
    /// Fills the given data table with a row.
    /// </summary>
    /// <param name="dataRow">The row to add to the data table.</param>
    /// <param name="connectorDataStructure">The structure of the connector data source.</param>
    /// <param name="dataTable">The data table to fill.</param>
    /// <returns>The filled data table.</returns>
    DataTable FillDataTable(Dictionary<string, object> dataRow, ConnectorDataStructureDTO connectorDataStructure, DataTable dataTable);

    /// <summary>
    /// Fills the given data table with rows.
    /// </summary>
    /// <param name="data">The data to fill the data table with.</param>
    /// <param name="connectorDataStructure">The structure of the connector data source.</param>
    /// <param name="dataTable">The data table to fill.</param>
    /// <returns>The filled data table.</returns>
    DataTable FillDataTable(List<Dictionary<string, object>> data, ConnectorDataStructureDTO connectorDataStructure, DataTable dataTable);
}
