/*
 * Three JSON records pass through FillDataRow into the default table of structure 7, and that
 * filled table is then round-tripped through DataTableJsonConverter. Columns extends the shared
 * column list with a list-valued child structure so that nested tables are covered. Filled is the
 * fixture both tests start from. Its records cover typed values, null values, absent keys and a
 * null list.
 */
using System.Data;
using BraroLio.Shared;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Helpers;
using BraroLio.Shared.Wrappers;
using Newtonsoft.Json;
using Xunit;

namespace BraroLio.Tests.Shared;

/// <summary>
/// JsonDataTableHelper and DataTableJsonConverter: REST records into the default table of a
/// connector, and that table over JSON between the hub and the cloud.
/// </summary>
public class JsonDataTableTests
{
    private static List<Column> Columns()
    {
        // The extra column 8 reads JSON key "legs" into a nested table whose one Time column col_9
        // reads key "dur".
        var columns = SharedTestData.Columns();
        columns.Add(new Column
        {
            Id = 8,
            OriginalName = "legs",
            Type = DataType.DataStructure,
            IsList = true,
            ChildDataStructureId = 20,
            ChildDataStructure = new DataStructure { Columns = [new Column { Id = 9, OriginalName = "dur", Type = DataType.Time }] }
        });
        return columns;
    }

    private static DataTable Filled()
    {
        var columns = Columns();
        var helper = new JsonDataTableHelper(SharedTestData.ConnectorHelper());
        // GetDefaultTable names each column col_<Id>, the names the assertions below use.
        var table = SharedTestData.ConnectorHelper().GetDefaultTable(new ConnectorDataStructureDTO { Id = 7, DataStructure = new DataStructure { Columns = columns } });
        // ann has every key, bob has a null calls value, a numeric talk value and no start,
        // active, tags or legs, and cy has null talk and null legs.
        foreach (var json in new[]
        {
            """{"name":"ann","calls":5,"talk":"00:01:30","start":"2024-03-01T08:00:00","active":true,"tags":["vip","de"],"legs":[{"dur":90},{"dur":"00:02:00"}]}""",
            """{"name":"bob","calls":null,"talk":75}""",
            """{"name":"cy","talk":null,"legs":null}"""
        })
            table.Rows.Add(helper.FillDataRow(JsonConvert.DeserializeObject<Dictionary<string, object>>(json), columns));
        return table;
    }

    [Fact]
    public void FillDataRow_TypesTheValuesOfAJsonRecord()
    {
        var table = Filled();

        // "00:01:30" becomes 90 seconds and the ISO start string becomes a DateTime. Calls arrives
        // as the double 5.0.
        Assert.Equal(["ann", 5.0, TimeSpan.FromSeconds(90), new DateTime(2024, 3, 1, 8, 0, 0), true], table.Rows[0].ItemArray.Take(5));
        Assert.Equal(["vip", "de"], (List<string>)table.Rows[0]["col_6"]);
        var legs = (DataTable)table.Rows[0]["col_8"];
        // A number 90 for a Time column is read as seconds, while the string "00:02:00" is parsed
        // as a TimeSpan.
        Assert.Equal([TimeSpan.FromSeconds(90), TimeSpan.FromMinutes(2)], legs.Rows.Cast<DataRow>().Select(x => x["col_9"]));
        // Null calls gives DBNull, numeric talk 75 gives 75 seconds, and the missing start and
        // active give default(DateTime) and false.
        Assert.Equal(["bob", DBNull.Value, TimeSpan.FromSeconds(75), new DateTime(), false], table.Rows[1].ItemArray.Take(5));
        // A missing list key yields a list with one empty string, not an empty list.
        Assert.Equal([""], (List<string>)table.Rows[1]["col_6"]);
        Assert.Equal(DBNull.Value, table.Rows[2]["col_3"]);
        // A null list of child records yields an empty nested table rather than DBNull.
        Assert.Empty(((DataTable)table.Rows[2]["col_8"]).Rows);
    }

    [Fact]
    public void DataTableJsonConverter_RoundTripsSchemaKeyAndCells()
    {
        var table = Filled();
        var settings = new JsonSerializerSettings { Converters = { new DataTableJsonConverter(new JObjectWrapper()) } };

        var read = JsonConvert.DeserializeObject<DataTable>(JsonConvert.SerializeObject(table, settings), settings);

        // Column names and types survive the round trip, the col_1 primary key is restored, and
        // serializing the result again yields the same JSON. Nested TimeSpans and string lists
        // keep their types.
        Assert.Equal(table.Columns.Cast<DataColumn>().Select(x => (x.ColumnName, x.DataType)), read.Columns.Cast<DataColumn>().Select(x => (x.ColumnName, x.DataType)));
        Assert.Equal(["col_1"], read.PrimaryKey.Select(x => x.ColumnName));
        Assert.Equal(JsonConvert.SerializeObject(table, settings), JsonConvert.SerializeObject(read, settings));
        Assert.Equal(TimeSpan.FromMinutes(2), ((DataTable)read.Rows[0]["col_8"]).Rows[1]["col_9"]);
        Assert.Equal(["vip", "de"], (List<string>)read.Rows[0]["col_6"]);
    }
}
