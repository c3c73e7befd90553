/*
 * Turns one row dictionary into an object array shaped by the given columns.
 */
using System.Collections.Generic;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Interfaces;

public interface IJsonDataTableHelper
{
    object[] FillDataRow(Dictionary<string, object> row, List<Column> columns);
}
