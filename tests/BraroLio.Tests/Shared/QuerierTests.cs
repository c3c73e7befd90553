/*
 * Tests Querier filtering on the six-column agents fixture. It covers FilterData with request
 * query parameters, RunQuery with a placeholder expression or FilterRow lists, and
 * CheckFilterOnRow on single values read through a lookup delegate. Agents holds three rows, and
 * Names reads col_1 so results compare as name arrays in row order.
 */
using System.Data;
using BraroLio.Shared.BusinessHoursNS.Models;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models;
using BraroLio.Shared.Models.DTOs;
using Xunit;

namespace BraroLio.Tests.Shared;

public class QuerierTests
{
    /// <summary>
    /// ann: 5 calls, 10 min, active, tags vip and de. bob: 2 calls, 30 min, inactive, no tags. cid:
    /// 9 calls, 15 min, active, tag en.
    /// </summary>
    private static DataTable Agents() => SharedTestData.Table(
        ("ann", 5, "00:10:00", "2024-03-01 08:00", true, ["vip", "de"]),
        ("bob", 2, "00:30:00", "2024-03-02 09:00", false, []),
        ("cid", 9, "00:15:00", "2024-03-03 10:00", true, ["en"]));

    private static string[] Names(DataTable table) => table.Rows.Cast<DataRow>().Select(x => (string)x["col_1"]).ToArray();

    [Fact]
    public void FilterData_RunsEveryQueryParameterOfAGetDataRequest()
    {
        // The time range keeps ann (10 min) and cid (15 min), and NotEquals drops cid. The test
        // expects the Equals parameter with an empty value and the InBetween parameter with only
        // one bound to remove nothing.
        var parameters = new List<QueryParameterDTO>
        {
            new() { ColumnId = "col_2", Type = QueryParameterType.GreaterThan, Data = ["5"] },
            new() { ColumnId = "col_3", Type = QueryParameterType.InBetween, Data = ["00:05:00", "00:20:00"] },
            new() { ColumnId = "col_1", Type = QueryParameterType.NotEquals, Data = ["cid"] },
            new() { ColumnId = "col_1", Type = QueryParameterType.Equals, Data = [""] },
            new() { ColumnId = "col_2", Type = QueryParameterType.InBetween, Data = ["5"] },
        };

        var result = SharedTestData.ConnectorHelper().FilterData(Agents(), SharedTestData.Columns(), parameters);

        Assert.Equal(["ann"], Names(result));
    }

    [Fact]
    public void RunQuery_ByExpression_RewritesPlaceholdersAndOperators()
    {
        // bob passes on his name although he is inactive, which shows && binds before ||. cid
        // passes with 9 > 8 and active. ann fails with only 5 calls.
        var result = SharedTestData.Querier().RunQuery("{col_1} = \"bob\" || {col_2} > 8 && {col_5} = true", Agents());

        Assert.Equal(["bob", "cid"], Names(result));
    }

    [Fact]
    public void RunQuery_ByFilterRows_ResolvesColumnsFromTheDataTable()
    {
        // Includes vip keeps ann, and the OR row with Calls >= 9 adds cid.
        var filters = new List<FilterRow>
        {
            new() { FilterColumn = "col_6", ComparisonSign = ComparisonSign.Includes, ComparisonValues = ["vip"] },
            new() { FilterColumn = "col_2", ComparisonSign = ComparisonSign.BiggerThanOrEqual, ComparisonValues = ["9"], ConjunctiveOperator = ConjunctiveOperator.OR },
        };

        // Column types for the comparisons come from the ConnectDataTable of the base structure,
        // not from the DataTable.
        var result = SharedTestData.Querier().RunQuery(Agents(), filters, SharedTestData.BaseStructure().DataTable);

        Assert.Equal(["ann", "cid"], Names(result));
    }

    /// <summary>
    /// "T&amp;F|F" is T AND F OR F over boolean columns that hold the given values.
    /// </summary>
    [Theory]
    [InlineData("T&F|F", false)]
    [InlineData("F&T|T", true)]
    [InlineData("T|F", true)]
    [InlineData("F|F&T", false)]
    public void CheckFilterOnRow_JoinsRowsFromLeftToRight(string expression, bool expected)
    {
        var values = new Dictionary<string, object>();
        var columns = new Dictionary<string, IColumn>();
        var filters = new List<FilterRow>();
        // Letters sit at even positions and operators at odd ones. Each letter becomes a boolean
        // column b_<i>, and the operator before it picks that filter's conjunction; the first
        // filter gets AND.
        for (var i = 0; i < expression.Length; i += 2)
        {
            var name = "b_" + i;
            values[name] = expression[i] == 'T';
            columns[name] = new Column { Type = DataType.Boolean };
            filters.Add(new FilterRow
            {
                FilterColumn = name,
                ComparisonSign = ComparisonSign.Equal,
                ComparisonValues = ["true"],
                ConjunctiveOperator = i > 0 && expression[i - 1] == '|' ? ConjunctiveOperator.OR : ConjunctiveOperator.AND
            });
        }

        // The lookup delegate reads from the dictionary, so no DataRow is needed.
        Assert.Equal(expected, SharedTestData.Querier().CheckFilterOnRow(x => values[x], filters, columns));
    }

    /// <summary>
    /// Each case is checked against ann's row. In the col_4 case the bounds are reversed and still
    /// match; the text range, the unparseable time bound and DoesNotContain "n" fail. StartsWith
    /// "AN" matches "ann" despite case.
    /// </summary>
    [Theory]
    [InlineData("col_2", ComparisonSign.Equal, new[] { "5" }, true)]
    [InlineData("col_5", ComparisonSign.Equal, new[] { "True" }, true)]
    [InlineData("col_1", ComparisonSign.NotEqual, new[] { "ann" }, false)]
    [InlineData("col_3", ComparisonSign.BiggerThanOrEqual, new[] { "00:10:00" }, true)]
    [InlineData("col_2", ComparisonSign.LessThanOrEqual, new[] { "4" }, false)]
    [InlineData("col_6", ComparisonSign.Includes, new[] { "vip" }, true)]
    [InlineData("col_6", ComparisonSign.In, new[] { "x", "de" }, true)]
    [InlineData("col_1", ComparisonSign.NotIn, new[] { "bob" }, true)]
    [InlineData("col_4", ComparisonSign.InBetween, new[] { "2024-12-31", "2024-01-01" }, true)]
    [InlineData("col_2", ComparisonSign.NotInBetween, new[] { "1", "4" }, true)]
    [InlineData("col_1", ComparisonSign.InBetween, new[] { "a", "m" }, false)]
    [InlineData("col_3", ComparisonSign.InBetween, new[] { "soon", "00:20:00" }, false)]
    [InlineData("col_6", ComparisonSign.IsEmpty, new string[0], false)]
    [InlineData("col_6", ComparisonSign.IsNotEmpty, new string[0], true)]
    [InlineData("col_1", ComparisonSign.StartsWith, new[] { "AN" }, true)]
    [InlineData("col_1", ComparisonSign.DoesNotContain, new[] { "n" }, false)]
    public void CheckFilterOnRow_ComparesByColumnType(string column, ComparisonSign sign, string[] values, bool expected)
    {
        var row = Agents().Rows[0];
        // GetColumnsFromTable maps each key to its column definition, and the comparison is chosen
        // from that definition's type.
        var columns = SharedTestData.Querier().GetColumnsFromTable(["col_1", "col_2", "col_3", "col_4", "col_5", "col_6"], SharedTestData.BaseStructure().DataTable);
        var filters = new List<FilterRow> { new() { FilterColumn = column, ComparisonSign = sign, ComparisonValues = values.ToList() } };

        Assert.Equal(expected, SharedTestData.Querier().CheckFilterOnRow(x => row[x], filters, columns));
    }

    [Fact]
    public void CheckFilterOnRow_EvaluatesTimeAndBusinessHoursPseudoColumns()
    {
        // Business hours that are active every day from 00:00 to 23:59 with no deviations. They
        // are serialized to JSON and passed as the filter value of the {business_hours}
        // pseudo-column.
        var alwaysOpen = new BusinessHours
        {
            Deviations = [],
            Week = Enum.GetValues<DayOfWeek>().Select(x => new BusinessHoursPerDay
            {
                DayOfWeek = x,
                IsActive = true,
                WorkHours = [new Hours { Start = TimeSpan.Zero, End = new TimeSpan(23, 59, 0) }]
            }).ToList()
        };
        var hours = System.Text.Json.JsonSerializer.Serialize(alwaysOpen);
        var querier = SharedTestData.Querier();
        // Only col_1 has a column entry; the pseudo-columns need none. The lookup delegate answers
        // "ann" for every key.
        var columns = new Dictionary<string, IColumn> { ["col_1"] = new Column { Type = DataType.Text } };
        FilterRow Filter(string column, ComparisonSign sign, ConjunctiveOperator op, params string[] values) =>
            new() { FilterColumn = column, ComparisonSign = sign, ComparisonValues = values.ToList(), ConjunctiveOperator = op };

        // The business-hours filter passes, so the OR-joined row comparing "ann" with "zzz" cannot
        // make the result false.
        Assert.True(querier.CheckFilterOnRow(x => "ann", [Filter("{business_hours}", ComparisonSign.In, ConjunctiveOperator.AND, hours), Filter("col_1", ComparisonSign.Equal, ConjunctiveOperator.OR, "zzz")], columns));
        Assert.False(querier.CheckFilterOnRow(x => "ann", [Filter("{business_hours}", ComparisonSign.NotIn, ConjunctiveOperator.AND, hours)], columns));
        Assert.True(querier.CheckFilterOnRow(x => "ann", [Filter("{time}", ComparisonSign.InBetween, ConjunctiveOperator.AND, "00:00:00", "23:59:59")], columns));
    }
}
