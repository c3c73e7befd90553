using System;
using System.Data;
using BraroLio.Shared.Database.Models;
using System.Linq;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;

namespace BraroLio.Shared
{
    /// <summary>
    /// Renames tables and columns from the "type_id" and "prefix.type_id" formats to the configured
    /// friendly names of data structures.
    /// </summary>
    public static class DataRenameManager
    {
        public static DataSet RenameDataSet(DataSet dataSet, ConnectDataSet connectDataSet)
        {
            var newDataSet = new DataSet(dataSet.DataSetName);
            
            // create a dictionary with all base structures which will be used to rename tables and columns
            var baseStructures = connectDataSet.DataTables.SelectMany(x => x.DataStructures).Where(x => x.Type == ConnectDataTableDataStructureType.Base).ToDictionary(ds => ds.Id);
            
            // Tables whose name is not exactly "type_id" with a numeric, known base id are left
            // out of the returned set.
            foreach (DataTable dataTable in dataSet.Tables)
            {
                // split the table name into the friendly name and its corresponding base structure id
                var split = dataTable.TableName.Split('_');
                
                // search for the corresponding base structure in the dictionary by using its id
                if(split.Length == 2 && int.TryParse(split[1], out var baseDataStructureId) && baseStructures.TryGetValue(baseDataStructureId, out var baseDataStructure))
                {
                    // rename the table
                    newDataSet.Tables.Add(RenameTable(newDataSet, dataTable, baseDataStructure, split[0]));
                }
            }
            
            return newDataSet;
        }

        private static DataTable RenameTable(DataSet dataSet, DataTable dataTable, ConnectDataTableDataStructure baseStructure, string type)
        {
            // get the name of the respective data structure
            var name = type switch
            {
                "base" => baseStructure.DataTable.Name,
                "child" => baseStructure.Name,
                _ => null
            };
            
            // clone the table to rename it and its columns after the name of the data structure
            var newDataTable = dataTable.Clone();
            
            // rename the table and prevent duplicate names
            if(!name.IsNullOrEmpty())
            {
                var renamedName = name;
                
                int appendix = 1;
                // Uniqueness is checked against the new data set, so a table already renamed to
                // "Orders" there turns the new name into "Orders_1", then "Orders_2".
                while (dataSet.Tables.Contains(renamedName))
                {
                    renamedName = $"{name}_{appendix++}";
                }
                newDataTable.TableName = renamedName;
            }
            
            // import the rows from the table
            newDataTable.BeginLoadData();
            
            foreach (DataRow row in dataTable.Rows)
            {
                var newDataRow = newDataTable.NewRow();
                // ItemArray copies values by position, so this relies on the clone keeping the
                // source column order.
                newDataRow.ItemArray = row.ItemArray;
                newDataTable.Rows.Add(newDataRow);
            }
            
            newDataTable.EndLoadData();
            
            // rename each column according to the data structure; the rows are imported first, so
            // the child tables in their cells are renamed as well
            foreach (DataColumn dataColumn in newDataTable.Columns)
            {
                RenameColumn(dataSet, newDataTable, dataColumn, baseStructure);
            }
            
            return newDataTable;
        }

        private static void RenameColumn(DataSet dataSet, DataTable dataTable, DataColumn dataColumn, ConnectDataTableDataStructure baseStructure)
        {
            // check if the column is a data table
            if (dataColumn.DataType == typeof(DataTable))
            {
                // go through every row to find the respective data table
                foreach (DataRow row in dataTable.Rows)
                {
                    if (row[dataColumn] is DataTable rowDataTable)
                    {
                        var tableSplit = rowDataTable.TableName.Split('_');
                        if(tableSplit.Length == 2 && int.TryParse(tableSplit[1], out var structureId))
                        {
                            var dataStructure = baseStructure.Targets.FirstOrDefault(x => x.Id == structureId);
                            if (dataStructure is not null)
                            {
                                // Recurses into a nested table and replaces the cell value with
                                // the renamed copy, using the child structure as the new base.
                                row[dataColumn] = RenameTable(dataSet, rowDataTable, dataStructure, tableSplit[0]);
                            }
                        }
                    }
                }
            }
            
            // check if the column name is not in the specific format to be renamed
            var splitName = dataColumn.ColumnName.Split('.');
            if (splitName.Length != 2)
            {
                return;
            }
            
            // Only names of the form "prefix.type_id" are renamed; for example, "x.col_12" looks
            // up column 12.
            var split = splitName[1].Split('_');
            if (split.Length != 2 || !int.TryParse(split[1], out var columnId))
            {
                return;
            }
            
            // determine the name of the respective column based on the information given in the column name
            var name = split[0] switch
            {
                "col" => baseStructure.GetColumns(true, false, false).FirstOrDefault(x => x.Id == columnId)?.Name,
                "decol" => baseStructure.GetDataEditorColumns(true, false).FirstOrDefault(x => x.Id == columnId)?.Name,
                "child" => baseStructure.Targets.FirstOrDefault(x => x.Id == columnId)?.Name,
                _ => null
            };
            
            // Unknown types or ids leave the column name unchanged.
            if(name.IsNullOrEmpty())
            {
                return;
            }
            
            // rename the column and prevent duplicate names
            if (!dataTable.Columns.Contains(name))
            {
                dataColumn.ColumnName = name;
            }
            else
            {
                // The suffix starts at 1; for example, with "Price" and "Price_1" already taken,
                // the column becomes "Price_2".
                int appendix = 1;
                string renamedName;
                do
                {
                    renamedName = $"{name}_{appendix++}";
                }
                while (dataTable.Columns.Contains(renamedName));
                    
                dataColumn.ColumnName = renamedName;
            }
        }
        
        /// <summary>
        /// Renames the columns in place and returns the same table instance.
        /// </summary>
        public static DataTable RenameDataTableWithDataTableDataStructure(DataTable data, ConnectDataTableDataStructure dataTableDataStructure)
        {
            foreach (DataColumn column in data.Columns)
            {
                // Columns that already start with the key are skipped, so repeated calls do not
                // stack prefixes. The timestamp column keeps its plain name.
                if (column.ColumnName != "timeOfLastReceivedUpdate" && !column.ColumnName.StartsWith(dataTableDataStructure.Key))
                {
                    column.ColumnName = GetRenamedDataColumnWithDataTableDataStructure(column.ColumnName, dataTableDataStructure);
                }
            }
            
            return data;
        }
        
        public static string GetRenamedDataColumnWithDataTableDataStructure(string columnFormat, ConnectDataTableDataStructure dataTableDataStructure)
        {
            // A key of "abc" and the column "Price" give "abc.Price".
            return dataTableDataStructure.Key + "." + columnFormat;
        }
    }
}
