/*
 * Builds a custom column value string from an expression, a data table structure and one row.
 */
using System.Data;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Interfaces;

public interface ICustomColumnCreator
{
    string CreateCustomColumnValue(string extraColumnString, ConnectDataTableDataStructure dataTableDataStructure, DataRow data);
}
