using System.Collections.Generic;

namespace BraroLio.Shared.Models.DTOs;

/// <summary>
/// One filter of a GetData request: the column key (col_N), how to compare, and the values.
/// </summary>
public class QueryParameterDTO
{
    public string ColumnId { get; set; }
    public QueryParameterType Type { get; set; }
    public List<string> Data { get; set; } = new();
}
