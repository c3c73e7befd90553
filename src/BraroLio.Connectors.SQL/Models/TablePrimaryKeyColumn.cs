/*
 * Pairs a table name with the names of its primary-key columns.
 */
using System.Collections.Generic;

namespace BraroLio.Connectors.SQL.Models
{
    public class TablePrimaryKeyColumn
    {
        public string TableName { get; set; }
        public IEnumerable<string> PrimaryKeys { get; set; }
    }
}
