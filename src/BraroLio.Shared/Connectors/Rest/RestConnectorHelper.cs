/*
 * Checks connector properties for required keys and turns dictionaries of JSON values into rows of
 * a caller-supplied DataTable. The injected helper maps each dictionary onto the structure's
 * columns.
 */
using BraroLio.Shared.DTOs;
using System.Data;
using BraroLio.Shared.Interfaces;

namespace BraroLio.Shared.Connectors.Rest;

public class RestConnectorHelper : IRestConnectorHelper
{
    private readonly IJsonDataTableHelper _jsonDataTableHelper;
    public RestConnectorHelper(IJsonDataTableHelper jsonDataTableHelper)
    {
        _jsonDataTableHelper = jsonDataTableHelper;
    }

    /// <summary>
    /// Checks key presence only, not values. A password grant needs username and password, and
    /// client_credentials needs clientId and clientSecret. Any other grant type passes with
    /// grantType alone; for example, {grantType: password, username: u} fails.
    /// </summary>
    public bool ContainsAllNeededOAuth2Properties(Dictionary<string, object> properties)
    {
        if (!properties.ContainsKey("grantType"))
        {
            return false;
        }

        if ((string)properties["grantType"] == "password")
        {
            if (!properties.ContainsKey("username") || !properties.ContainsKey("password"))
            {
                return false;
            }
        }

        if ((string)properties["grantType"] == "client_credentials")
        {
            if (!properties.ContainsKey("clientId") || !properties.ContainsKey("clientSecret"))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An empty list of names always passes.
    /// </summary>
    public bool ContainsAllAdditionalProperties(Dictionary<string, object> properties,
        List<string> necessaryAdditionalProperties)
    {
        foreach (var necessaryProperty in necessaryAdditionalProperties)
        {
            if (!properties.ContainsKey(necessaryProperty)) return false;
        }

        return true;
    }

    public DataTable FillDataTable(Dictionary<string, object> dataRow,
        ConnectorDataStructureDTO connectorDataStructure, DataTable dataTable)
    {
        // Wraps the single dictionary in a list so both overloads share one path.
        return FillDataTable(new List<Dictionary<string, object>> { dataRow }, connectorDataStructure, dataTable);
    }

    /// <summary>
    /// Adds one row per dictionary to the given table and returns that same table, so rows pile up
    /// across calls.
    /// </summary>
    public DataTable FillDataTable(List<Dictionary<string, object>> data,
        ConnectorDataStructureDTO connectorDataStructure, DataTable dataTable)
    {
        var columns = connectorDataStructure.DataStructure.Columns;
        foreach (var dataRow in data)
        {
            var values = _jsonDataTableHelper.FillDataRow(dataRow,columns);
            dataTable.Rows.Add(values);
        }
        return dataTable;
    }
}
