/*
 * Table helpers for connectors. They build default tables for a data structure or a child column,
 * filter rows by columns and query parameters, and apply optional paging.
 */
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Models.DTOs;
using System.Collections.Generic;
using System.Data;

namespace BraroLio.Shared.Interfaces;

public interface IBaseConnectorHelper
{
    DataTable GetDefaultTable(ConnectorDataStructureDTO connectorDataStructure);
    DataTable GetDefaultChildDataTable(Column column);
    DataTable FilterData(DataTable dataTable, List<Column> columns, List<QueryParameterDTO> queryParameters);
    DataTable ApplyPaging(DataTable dataTable, int? pageIndex = null, int? pageAmount = null);
}
