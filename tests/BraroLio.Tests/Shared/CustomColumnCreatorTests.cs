/*
 * Checks that CustomColumnCreator fills a text template from one DataRow. Each occurrence of a
 * known column placeholder gets the cell text, and a DBNull cell gives an empty string. An unknown
 * column and a key without the structure prefix stay as literal text.
 */
using System.Data;
using BraroLio.Shared;
using Xunit;

namespace BraroLio.Tests.Shared;

public class CustomColumnCreatorTests
{
    [Fact]
    public void CreateCustomColumnValue_FillsTheTemplateFromTheRow()
    {
        var table = new DataTable();
        table.Columns.Add("base_1.col_1", typeof(string));
        table.Columns.Add("base_1.col_2", typeof(double));
        table.Rows.Add("ann", DBNull.Value);

        var value = new CustomColumnCreator().CreateCustomColumnValue(
            "{base_1.col_1}/{base_1.col_1}: [{base_1.col_2}] {base_1.col_99} {col_1}", SharedTestData.BaseStructure(), table.Rows[0]);

        Assert.Equal("ann/ann: [] {base_1.col_99} {col_1}", value);
    }
}
