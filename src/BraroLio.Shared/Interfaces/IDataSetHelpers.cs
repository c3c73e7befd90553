/*
 * Generates ids across a whole data set or in a single table.
 */
using System.Data;

namespace BraroLio.Shared.Interfaces;

public interface IDataSetHelpers
{
    void GenerateIds(DataSet dataSet);
    void GenerateIds(DataTable dataTable);
}
