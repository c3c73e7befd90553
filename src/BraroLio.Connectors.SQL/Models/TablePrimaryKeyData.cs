/*
 * Holds a table name, rows of primary-key values as column-to-value dictionaries, and the table's
 * DataStructure.
 */
using BraroLio.Shared.Database.Models;
using System.Collections.Generic;

namespace BraroLio.Connectors.SQL.Models
{
    public class TablePrimaryKeyData
    {
        public string TableName { get; set; }
        public List<Dictionary<string, object>> PrimaryKeyData { get; set; }
        public DataStructure DataStructure { get; set; }
    }
}
