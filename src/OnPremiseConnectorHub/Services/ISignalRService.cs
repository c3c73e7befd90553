/*
 * Declares the outbound channel to the cloud: pushing a connector's data as a table or JSON,
 * reporting connector state, and accepting log lines.
 */
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Models;
using BraroLio.Shared.Models.DTOs;
using System.Data;

namespace OnPremiseConnectorHub.Services
{
    public interface ISignalRService
    {
        Task UpdateData(int connectorId, int connectorDataStructureId, DataTable data);

        Task UpdateDataJson(int connectorId, int connectorDataStructureId, string json);

        Task UpdateConnectorState(int connectorId, ConnectorState state);

        Task AddLog(LogLine logLine);
    }
}
