/*
 * Tests run the Calculator's formula evaluation on a single DataTable row, including aggregates
 * over a child table nested in a cell. They also cover the fallback to a default value when an
 * expression fails, aggregation across the tables of a DataSet, and single-column functions. One
 * shared Calculator is built with a stub structure helper that maps data table 4 to base structure
 * 1. This matches the table named base_1 with dt_4 columns that the data-set test builds. Row
 * builds the input that most tests evaluate.
 */
using System.Data;
using BraroLio.Shared;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Interfaces;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BraroLio.Tests.Shared;

public class CalculatorTests
{
    /// <summary>
    /// Data table 4 has base data structure 1.
    /// </summary>
    private class StructureHelper : IConnectDataTableDataStructureHelper
    {
        public int? GetBaseDataStructureId(int id) => id == 4 ? 1 : null;
        /// <summary>
        /// Both usage checks answer false for every structure and data set id, so the stub never
        /// reports a structure as used by a calculation.
        /// </summary>
        public Task<bool> BaseDataTableDataStructureIsUsedByConnectDataSetCalculation(ConnectDataTableDataStructure dataTableDataStructure, int connectDataSetId) => Task.FromResult(false);
        public Task<bool> MergeDataTableDataStructureIsUsedByConnectDataSetCalculation(ConnectDataTableDataStructure dataTableDataStructure, int connectDataSetId) => Task.FromResult(false);
    }

    /// <summary>
    /// The instance is shared by all tests, so the calculations must not depend on state left
    /// behind by earlier calls. NullLogger discards anything the Calculator logs.
    /// </summary>
    private static readonly Calculator Calculator = new(NullLogger<Calculator>.Instance, new StructureHelper());

    /// <summary>
    /// One row with Calls 6, Talk 00:02:00 and a child table child_3 whose col_7 holds the given
    /// seconds as TimeSpans.
    /// </summary>
    private static DataTable Row(object calls, params int[] childSeconds)
    {
        // The table name and the "child_3." column prefix match the {child_3.col_7} placeholders.
        // With no seconds given, the child table has no rows, which the AVG case relies on.
        var child = new DataTable("child_3");
        child.Columns.Add("child_3.col_7", typeof(TimeSpan));
        foreach (var seconds in childSeconds)
            child.Rows.Add(TimeSpan.FromSeconds(seconds));

        var table = new DataTable();
        // Only Calls carries the "base_1." prefix; Talk is plain "col_3", yet the time formula
        // below names it {base_1.col_3} and still expects it to resolve.
        table.Columns.Add("base_1.col_2", typeof(double));
        table.Columns.Add("col_3", typeof(TimeSpan));
        table.Columns.Add("child_3", typeof(DataTable));
        // calls is typed object so a test can pass DBNull.Value for an empty cell.
        table.Rows.Add(calls, TimeSpan.FromMinutes(2), child);
        return table;
    }

    [Fact]
    public void CalculateDataTableCalculation_FillsFieldsAndChildAggregates()
    {
        var structure = SharedTestData.BaseStructure();

        // With child seconds 30 and 60: (6 + 90) / 2 = 48. SUM and COUNT read the rows of the
        // nested child_3 table in the same row.
        var number = Calculator.CalculateDataTableCalculation("({base_1.col_2} + SUM({child_3.col_7})) / COUNT({child_3.col_7})", "0", structure, Row(6.0, 30, 60), DataType.Number);
        // Talk is 120 s, and 120 / 4 = 30 s; max over 30 and 60 is 60 s; the sum is 90 s. The
        // lowercase max is accepted, and the "00:00:00" default is written as a time string.
        var time = Calculator.CalculateDataTableCalculation("{base_1.col_3} / 4 + max({child_3.col_7})", "00:00:00", structure, Row(6.0, 30, 60), DataType.Time);

        Assert.Equal(48.0, number);
        Assert.Equal(TimeSpan.FromSeconds(90), time);
    }

    [Theory]
    [InlineData("{base_1.col_2} / 0", 1)]
    [InlineData("{base_1.col_2} + 1", 2)]
    [InlineData("AVG({child_3.col_7})", 3)]
    [InlineData("{base_1.col_1} + 1", 4)]
    public void CalculateDataTableCalculation_ReturnsTheDefaultOnAComputationError(string calculation, int situation)
    {
        // 1: infinite result, 2: empty cell, 3: average over no child rows, 4: a Text column.
        var table = Row(situation == 2 ? DBNull.Value : 6.0);

        // In every situation the calculation fails, and the default text "-1.5" comes back as the
        // double -1.5 for DataType.Number, not as an exception.
        Assert.Equal(-1.5, Calculator.CalculateDataTableCalculation(calculation, "-1.5", SharedTestData.BaseStructure(), table, DataType.Number));
    }

    [Fact]
    public void CalculateConnectDataSetCalculation_AggregatesTheBaseTablesOfTheDataSet()
    {
        // The table is named after base structure 1, and its column uses the data-table prefix
        // dt_4. The stub helper links data table 4 to base structure 1.
        var table = new DataTable("base_1");
        table.Columns.Add("dt_4.col_9", typeof(double));
        table.Rows.Add(2.5);
        table.Rows.Add(4.0);
        var dataSet = new DataSet();
        dataSet.Tables.Add(table);

        // sum is 2.5 + 4.0 = 6.5 and max is 4.0, so 10.5. Lowercase names and spaces inside max( )
        // are tolerated.
        Assert.Equal(10.5, Convert.ToDouble(Calculator.CalculateConnectDataSetCalculation("sum({dt_4.col_9}) + max( {dt_4.col_9} )", dataSet)));
    }

    [Theory]
    [InlineData("MIN", 30)]
    [InlineData("AVG", 50)]
    [InlineData("MEDIAN", 0)]
    public void CalculateFunction_AggregatesAColumn(string function, int expected)
    {
        // The child rows hold 60, 30 and 60 seconds, and results are compared in seconds. MIN
        // gives 30 and AVG gives 150 / 3 = 50. The test expects 0 for MEDIAN.
        var child = (DataTable)Row(1.0, 60, 30, 60).Rows[0]["child_3"];

        Assert.Equal(expected, Calculator.CalculateFunction(function, child, "child_3.col_7"));
    }
}
