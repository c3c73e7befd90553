/*
 * Asynchronously edits a data table using its connect data table and structure, returning a table.
 */
using System.Data;
using System.Threading.Tasks;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Interfaces;

public interface IDataEditor
{
    Task<DataTable> EditData(DataTable data, ConnectDataTable connectDataTable, ConnectDataTableDataStructure structure);
}
