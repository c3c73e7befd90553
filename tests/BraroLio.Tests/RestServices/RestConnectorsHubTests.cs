/*
 * Runs the REST connectors' jobs through RestServicesFixture.Command and checks the JSON answers.
 * Connectors 1 to 4 are expected to connect; 5 to 7 fail to connect with messages about their
 * properties; 8 to 10 connect but fail GetData. The GetData helper sends at most one filter plus
 * optional paging. Each row of the paging theory gives the filter, the page, the expected total
 * before paging, the rows on the page, a cell index and that cell's text in the first row.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraroLio.Tests.RestServices;

/// <summary>
/// The jobs of the MiCC (connector 1), MyConnect Telepo (2), Univerge Blue (3) and PureRest (4)
/// connectors, driven through the hub by the stand-in cloud against the REST services stand-in.
/// </summary>
public class RestConnectorsHubTests : IClassFixture<RestServicesFixture>
{
    private readonly RestServicesFixture _fixture;

    public RestConnectorsHubTests(RestServicesFixture fixture)
    {
        _fixture = fixture;
    }

    private JToken GetData(int connectorId, int structureId, string columnId = null, string type = null, string value = null, int? pageIndex = null, int? pageAmount = null)
    {
        // Without a column, no filter is sent at all rather than an empty list.
        var queryParameters = columnId == null ? null : new[] { new { ColumnId = columnId, Type = type, Data = new[] { value } } };
        return _fixture.Command("GetData", new { ConnectorId = connectorId, ConnectorDataStructureId = structureId, QueryParameters = queryParameters, PageIndex = pageIndex, PageAmount = pageAmount });
    }

    [Theory]
    [InlineData(1, true, null)]
    [InlineData(5, false, "Micc 5 - No expiration data retrieved")]
    [InlineData(6, false, "Micc 6 - Host property missing")]
    [InlineData(2, true, null)]
    [InlineData(7, false, "MyConnectTelepo 7 - domain, token or tokenUserName properties missing")]
    [InlineData(3, true, null)]
    [InlineData(4, true, null)]
    public void Connect_AnswersWhetherTheCredentialsWork(int connectorId, bool connected, string message)
    {
        var result = _fixture.Command("ConnectConnector", connectorId);

        Assert.Equal(connected, result["Connected"].Value<bool>());
        // Working connectors answer with a null ErrorMessage.
        Assert.Equal(message, result["ErrorMessage"].Value<string>());
    }

    [Theory]
    [InlineData(1, 11, "col_11109", "equals", "Voice", 0, 2, 3, 2, 1, "Sales")]
    [InlineData(1, 12, "col_11242", "greaterThan", "30", 0, 5, 2, 2, 43, "MediaServer01")]
    [InlineData(2, 21, "col_12105", "greaterThan", "2", 0, 5, 2, 2, 1, "Sales")]
    [InlineData(2, 22, "col_12203", "equals", "false", 0, 1, 2, 1, 4, "[\"Sales\",\"Support\"]")]
    [InlineData(3, 31, "col_13103", "equals", "1", 1, 2, 3, 1, 1, "Billing")]
    [InlineData(3, 32, "col_13206", "greaterThan", "1", 0, 1, 2, 1, 0, "Sales")]
    [InlineData(3, 33, "col_13301", "greaterThan", "100", 0, 1, 1, 1, 0, "155.0")]
    [InlineData(3, 34, "col_13402", "equals", "0", 1, 1, 2, 1, 0, "Night Service")]
    [InlineData(3, 35, "col_13528", "equals", "Sales", 1, 1, 2, 1, 0, "Bram de Vries")]
    [InlineData(3, 36, "col_13601", "contains", "Menu", 0, 5, 1, 1, 0, "Main Menu")]
    public void GetData_FiltersAndPagesTheRowsOfEachCategory(int connectorId, int structureId, string columnId, string type, string value,
        int pageIndex, int pageAmount, int total, int rowsOnPage, int cell, string firstRowCell)
    {
        // Connects first and ignores the answer, so GetData runs on a connected connector.
        _fixture.Command("ConnectConnector", connectorId);

        var result = GetData(connectorId, structureId, columnId, type, value, pageIndex, pageAmount);

        Assert.Equal(0, result["ResultCode"].Value<int>());
        Assert.Equal(total, result["TotalAvailableRecords"].Value<int>());
        var rows = (JArray)result["Data"]["Rows"];
        Assert.Equal(rowsOnPage, rows.Count);
        // Compacts the cell to JSON and trims the quotes, so strings, numbers and arrays all
        // compare as text: "Sales" becomes Sales, and a list stays ["Sales","Support"]. Example:
        // connector 3, structure 31, filter col_13103 equals "1", index 1, amount 2, total 3 skips
        // two matches and leaves one row, whose cell 1 is Billing.
        Assert.Equal(firstRowCell, rows[0][cell].ToString(Formatting.None).Trim('"'));
        // RawData is a JSON string whose Rows count equals the page size, so it is paged as well.
        Assert.Equal(rowsOnPage, JObject.Parse(result["RawData"].Value<string>())["Rows"].Count());
    }

    [Fact]
    public void GetData_PureRestTurnsTheObjectIntoOneRowWithChildTables()
    {
        var result = GetData(4, 41, "col_14101", "equals", "4");

        Assert.Equal(0, result["ResultCode"].Value<int>());
        var row = result["Data"]["Rows"].Single();
        Assert.Equal(4, row[0].Value<int>());
        // Row cells hold nested tables: the second cell's first row has a table in its first cell,
        // and that table's first row holds the path.
        Assert.Equal("/miccsdk/api/v1/queues/", row[1]["Rows"][0][0]["Rows"][0][0].Value<string>());
        var items = row[2]["Rows"][0][0]["Rows"];
        Assert.Equal(new[] { "Sales", "Support", "Billing", "Web Chat" }, items.Select(x => x[1].Value<string>()));
    }

    [Theory]
    [InlineData(8, 21, null)]
    [InlineData(9, 31, "UnivergeBlue 9 - Data retrieval failed with the following error: Error fetching at: http://127.0.0.1:")]
    [InlineData(10, 41, "PureRest 10 - JSON response data is null or empty")]
    public void GetData_WithWrongCredentials_Fails(int connectorId, int structureId, string messageStart)
    {
        _fixture.Command("ConnectConnector", connectorId);

        var result = GetData(connectorId, structureId);

        // All three fail with ResultCode 1. Connector 8 gives no message, while 9 and 10 give
        // messages whose start is fixed.
        Assert.Equal(1, result["ResultCode"].Value<int>());
        var error = result["ErrorMessage"].Value<string>();
        if (messageStart == null)
            Assert.Null(error);
        else
            Assert.StartsWith(messageStart, error);
    }

    [Theory]
    [InlineData(1, "Micc 1 - Category does not exist")]
    [InlineData(2, null)]
    [InlineData(3, null)]
    [InlineData(4, "PureRest 4 - No request URL provided")]
    public void GetData_UnknownCategory_AnswersFailure(int connectorId, string message)
    {
        _fixture.Command("ConnectConnector", connectorId);

        // id × 10 + 9 gives structures 19, 29, 39 and 49, none of which the other tests here use.
        var result = GetData(connectorId, connectorId * 10 + 9);

        Assert.Equal(1, result["ResultCode"].Value<int>());
        // Connectors 2 and 3 fail without a message; 1 and 4 name why.
        Assert.Equal(message, result["ErrorMessage"].Value<string>());
    }
}
