/*
 * Tests the Sectionizer and DataAggregator on the agents fixture. Sections group rows by section
 * columns, nest by Index, and carry totals plus per-interval buckets of the date column col_4.
 * PerInterval computes each aggregation column type for a single bucket. Section builds a Value
 * section column, Totals holds a row count, a sum of calls and an average talk time, and Cell
 * reads one aggregated value by key.
 */
using System.Data;
using BraroLio.Shared.Database.Aggregation;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DataManipulation.Aggregation;
using BraroLio.Shared.DataManipulation.Aggregation.Aggregates;
using BraroLio.Shared.DataManipulation.Sections;
using BraroLio.Shared.Models;
using Xunit;

namespace BraroLio.Tests.Shared;

public class SectionizerTests
{
    /// <summary>
    /// The ConnectDataTable supplies the column definitions that keys such as col_4 resolve
    /// against.
    /// </summary>
    private static readonly ConnectDataTable ConnectDataTable = SharedTestData.BaseStructure().DataTable;

    private static DataAggregator Aggregator() => new(SharedTestData.Querier());

    private static AggregationColumn Section(string key, int index) =>
        new() { Id = key, Name = key, ColumnKey = key, IsSection = true, Index = index, Type = AggregationColumnType.Function, Function = AggregationFunction.Value };

    /// <summary>
    /// calls uses the prefixed key base_1.col_2 and talk the bare col_3; both are expected to
    /// resolve.
    /// </summary>
    private static readonly List<AggregationColumn> Totals =
    [
        new() { Id = "n", Type = AggregationColumnType.CountRows, DataType = DataType.Number, Index = 1 },
        new() { Id = "calls", Type = AggregationColumnType.Function, Function = AggregationFunction.Sum, ColumnKey = "base_1.col_2", DataType = DataType.Number, Index = 2 },
        new() { Id = "talk", Type = AggregationColumnType.Function, Function = AggregationFunction.Average, ColumnKey = "col_3", DataType = DataType.Time, Index = 3 },
    ];

    private static object Cell(Dictionary<string, TypedDataColumn> row, string key) => row[key].Value;

    [Fact]
    public void GetSections_GroupsBatchesPerSectionAndDay()
    {
        // Name is the only section, and rows inside it are bucketed per day on Start.
        var sectionizer = new Sectionizer(Aggregator(), ConnectDataTable, [Section("col_1", 0), .. Totals], new AggregateInterval { Type = AggregateIntervalType.PerDay }, "col_4");

        sectionizer.AddRows(SharedTestData.Table(
            ("ann", 5, "00:10:00", "2024-03-01 08:00", true, []),
            ("ann", 3, "00:20:00", "2024-03-01 09:00", true, []),
            ("bob", 2, "00:05:00", "2024-03-01 09:00", true, [])).Rows.Cast<DataRow>());
        // A second AddRows call adds to the sections built by the first; ann's rows from both
        // batches end up together.
        sectionizer.AddRows(SharedTestData.Table(
            ("ann", 1, "00:30:00", "2024-03-01 10:00", true, []),
            ("ann", 4, "00:40:00", "2024-03-02 10:00", true, [])).Rows.Cast<DataRow>());
        var sections = sectionizer.GetSections();

        Assert.Equal(["ann", "bob"], sections.Select(x => x.Name));
        var ann = sections[0];
        // ann has 4 rows in total, and calls sum to 5 + 3 + 1 + 4 = 13. "_count" holds an int
        // while "n" holds a double.
        Assert.Equal([4, 4.0, 13.0], new[] { "_count", "n", "calls" }.Select(x => Cell(ann.Data.Single(), x)));
        var days = Assert.Single(ann.Sections).Data;
        Assert.Equal([new DateTime(2024, 3, 1), new DateTime(2024, 3, 2)], days.Select(x => Cell(x, "_date")));
        // The first day holds three of ann's rows: calls 5 + 3 + 1 = 9, and talk averages (10 + 20
        // + 30) / 3 = 20 minutes.
        Assert.Equal([3, 3.0, 9.0, TimeSpan.FromMinutes(20)], new[] { "_count", "n", "calls", "talk" }.Select(x => Cell(days[0], x)));
    }

    [Fact]
    public void GetSections_NestsByIndexAndDropsLeavesForTheTotal()
    {
        // Tags (Index 0) become the outer level and Active (Index 1) the inner one; the interval
        // is Total.
        var sectionizer = new Sectionizer(Aggregator(), ConnectDataTable, [Section("col_5", 1), Section("col_6", 0), .. Totals], new AggregateInterval { Type = AggregateIntervalType.Total }, "col_4");

        sectionizer.AddRows(SharedTestData.Table(
            ("ann", 5, "00:10:00", "2024-03-01 08:00", true, ["de", "en"]),
            ("bob", 2, "00:20:00", "2024-03-02 08:00", false, ["de"])).Rows.Cast<DataRow>());
        var sections = sectionizer.GetSections();

        // Each tag of a list cell opens its own section, so ann appears under both de and en, and
        // bob under de.
        Assert.Equal(["de", "en"], sections.Select(x => x.Name));
        // Boolean section names are the values' text, ordered False before True.
        Assert.Equal(["False", "True"], sections[0].Sections.Select(x => x.Name));
        // With the Total interval the innermost sections carry no further sections.
        Assert.All(sections[0].Sections, x => Assert.Empty(x.Sections));
        // The de section sums ann's 5 and bob's 2 calls, and averages 10 and 20 minutes to 15.
        Assert.Equal(7.0, Cell(sections[0].Data.Single(), "calls"));
        Assert.Equal(TimeSpan.FromMinutes(15), Cell(sections[0].Data.Single(), "talk"));
    }

    [Theory]
    [InlineData(AggregateIntervalType.PerYear, 0, 2, "2024-01-01")]
    [InlineData(AggregateIntervalType.PerMonth, 0, 3, "2024-03-01")]
    [InlineData(AggregateIntervalType.PerAmountOfHours, 6, 4, "2024-03-01 06:00")]
    [InlineData(AggregateIntervalType.PerAmountOfMinutes, 30, 5, "2024-03-01 08:00")]
    public void PerInterval_BucketsRowsOnTheDateColumn(AggregateIntervalType type, int amount, int buckets, string firstStart)
    {
        // Years give 2024 and 2025 (2 buckets). Months give March, April and January (3). Six-hour
        // steps give 06:00 and 12:00 on March 1, 06:00 on April 2, and 00:00 in 2025 (4).
        // Thirty-minute steps split 08:10 and 08:50 into separate buckets (5). Empty buckets are
        // not counted.
        var rows = SharedTestData.Table(
            ("a", 1, "00:00:00", "2024-03-01 08:10", true, []),
            ("b", 1, "00:00:00", "2024-03-01 08:50", true, []),
            ("c", 1, "00:00:00", "2024-03-01 14:20", true, []),
            ("d", 1, "00:00:00", "2024-04-02 09:00", true, []),
            ("e", 1, "00:00:00", "2025-01-01 00:00", true, [])).Rows.Cast<DataRow>();

        var result = Aggregator().PerInterval(rows, Totals, new AggregateInterval { Type = type, Amount = amount }, ConnectDataTable, "col_4").ToList();

        Assert.Equal(buckets, result.Count);
        Assert.Equal(DateTime.Parse(firstStart), Cell(result[0].Data.Single(), "_date"));
    }

    [Theory]
    [InlineData("filter column", 2.0)]
    [InlineData("min", "00:10:00")]
    [InlineData("average with filter", 7.0)]
    [InlineData("value", "cid")]
    [InlineData("difference", 4.0)]
    [InlineData("interval", "All")]
    [InlineData("timestamp", "2024-03-03 10:00")]
    [InlineData("script", "team:cid")]
    public void PerInterval_AppliesTheColumnTypeAndFunction(string situation, object expected)
    {
        // Active rows are ann and cid.
        var active = new List<FilterRow> { new() { FilterColumn = "col_5", ComparisonSign = ComparisonSign.Equal, ComparisonValues = ["true"] } };
        var column = new AggregationColumn { Id = "x", ColumnKey = "col_2", DataType = DataType.Number, Type = AggregationColumnType.Function };
        switch (situation)
        {
            // FilterColumn counts the rows that pass the filter: 2.
            case "filter column": column.Type = AggregationColumnType.FilterColumn; column.Filter = active; break;
            case "min": column.Function = AggregationFunction.Min; column.ColumnKey = "col_3"; column.DataType = DataType.Time; expected = TimeSpan.Parse((string)expected); break;
            // Average over the active rows only: (5 + 9) / 2 = 7.
            case "average with filter": column.Function = AggregationFunction.Average; column.Filter = active; break;
            // Value is expected to give cid, the last of the three rows.
            case "value": column.Function = AggregationFunction.Value; column.ColumnKey = "col_1"; break;
            // Difference is expected to match the last calls minus the first: 9 − 5 = 4.
            case "difference": column.Type = AggregationColumnType.Difference; break;
            case "interval": column.Type = AggregationColumnType.Interval; column.IntervalMapping = [new() { Interval = new AggregateInterval { Type = AggregateIntervalType.Total }, Value = "All" }]; break;
            // TimeStamp is expected to be bob's date, the latest col_4, not the last row's.
            case "timestamp": column.Type = AggregationColumnType.TimeStamp; expected = DateTime.Parse((string)expected); break;
            // The script receives the row and the section name passed to PerInterval, so it yields
            // "team:" plus the last row's name.
            case "script": column.Type = AggregationColumnType.Script; column.Function = AggregationFunction.Value; column.ValueFunction = (row, section) => section + ":" + row["col_1"]; break;
        }
        var rows = SharedTestData.Table(
            ("ann", 5, "00:10:00", "2024-03-01 08:00", true, []),
            ("bob", 2, "00:30:00", "2024-03-03 10:00", false, []),
            ("cid", 9, "00:15:00", "2024-03-02 10:00", true, [])).Rows.Cast<DataRow>();

        var result = Aggregator().PerInterval(rows, [column], new AggregateInterval { Type = AggregateIntervalType.Total }, ConnectDataTable, "col_4", sectionName: "team");

        Assert.Equal(expected, Cell(result.Single().Data.Single(), "x"));
    }
}
