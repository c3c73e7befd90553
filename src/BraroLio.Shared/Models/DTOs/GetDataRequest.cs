/*
 * Carries the parameters of a GetData call: the connector and data structure to read, the filters,
 * optional paging values and the ordering.
 */
using System.Collections.Generic;

namespace BraroLio.Shared.Models.DTOs;

/// <summary>
/// The cloud's GetData command.
/// </summary>
public class GetDataRequest
{
    public int ConnectorId { get; set; }
    public int ConnectorDataStructureId { get; set; }
    public List<QueryParameterDTO> QueryParameters { get; set; }
    public int? PageIndex { get; set; }
    public int? PageAmount { get; set; }
    public List<string> OrderBy { get; set; }
}
