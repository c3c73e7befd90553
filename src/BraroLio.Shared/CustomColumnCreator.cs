/*
 * Fills a text template by replacing brace references of the form '{part.prefix_id}' with values
 * from a row. A reference is replaced only when it has exactly two dot parts, its second part
 * splits into two underscore parts with an integer id, and that id belongs to a column of the
 * given data structure. Every other brace text stays as written.
 */
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Interfaces;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Data;

namespace BraroLio.Shared
{
    public class CustomColumnCreator : ICustomColumnCreator
    {
        /// <summary>
        /// Same substitution as CreateCustomColumnValue, but reads from the row at rowIndex of a
        /// table.
        /// </summary>
        private string ParseValueString(string extraColumnString, ConnectDataTableDataStructure dataTableDataStructure, DataTable data, int rowIndex = 0)
        {
            var parsedExtraColumnString = extraColumnString;
            var regex = new Regex("{(.*?)}");
            var matches = regex.Matches(parsedExtraColumnString);

            foreach (Match match in matches)
            {
                var valuePath = match.Value.Substring(1, match.Length - 2);
                var valueSplit = valuePath.Split('.');

                if (valueSplit.Length == 2 && !valueSplit[1].IsNullOrEmpty())
                {
                    var columnSplit = valueSplit[1].Split('_');

                    if (columnSplit.Length == 2 && int.TryParse(columnSplit[1], out int columnIdInt) &&
                        dataTableDataStructure.GetColumns().FirstOrDefault(x => x.Id == columnIdInt) != null)
                    {
                        var columnValue = data.Rows[rowIndex][valuePath].ToString();
                        parsedExtraColumnString = parsedExtraColumnString.Replace(match.Value, string.Format(CultureInfo.InvariantCulture, "{0}", columnValue));
                    }

                }
            }

            return parsedExtraColumnString;
        }

        public string CreateCustomColumnValue(string extraColumnString, ConnectDataTableDataStructure dataTableDataStructure, DataRow data)
        {
            var parsedExtraColumnString = extraColumnString;
            var regex = new Regex("{(.*?)}");
            var matches = regex.Matches(parsedExtraColumnString);

            foreach (Match match in matches)
            {
                var valuePath = match.Value.Substring(1, match.Length - 2);
                var valueSplit = valuePath.Split('.');

                if (valueSplit.Length == 2 && !valueSplit[1].IsNullOrEmpty())
                {
                    var columnSplit = valueSplit[1].Split('_');

                    // Only the id is checked against the structure's columns; the prefix before
                    // the underscore can be anything.
                    if (columnSplit.Length == 2 && int.TryParse(columnSplit[1], out int columnIdInt) &&
                        dataTableDataStructure.GetColumns().FirstOrDefault(x => x.Id == columnIdInt) != null)
                    {
                        // The cell is read under the full reference text; a DBNull cell becomes an
                        // empty string, and a missing column makes the indexer throw.
                        var columnValue = data[valuePath].ToString();
                        // Replace covers every identical occurrence, so '{t.col_3} of {t.col_3}'
                        // with a cell value of 12 becomes '12 of 12'.
                        parsedExtraColumnString = parsedExtraColumnString.Replace(match.Value, string.Format(CultureInfo.InvariantCulture, "{0}", columnValue));
                    }

                }
            }

            return parsedExtraColumnString;
        }
    }
}
