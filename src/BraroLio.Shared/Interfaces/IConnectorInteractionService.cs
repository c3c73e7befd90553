/*
 * Contract to connect to, read data from and disconnect connectors, each call optionally aimed at
 * a cloudifier cluster id. Reading takes the same filter, paging and ordering options as
 * IConnector.GetData, all defaulting to null.
 */
using BraroLio.Shared.Connectors;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Models.DTOs;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BraroLio.Shared.Interfaces;

public interface IConnectorInteractionService
{
    Task<ConnectResult> Connect(int connectorId, int? cloudifierClusterId = null);
    Task<GetDataResult> GetData(ConnectorDataStructureDTO dataStructure, List<QueryParameterDTO> queryParameters = null, int? pageIndex = null, int? pageAmount = null, List<string> orderBy = null, int? cloudifierClusterId = null);
    Task Disconnect(int connectorId, int? cloudifierClusterId = null);
}
