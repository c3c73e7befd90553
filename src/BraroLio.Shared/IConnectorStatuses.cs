/*
 * Reads a connector's status by id and sets its state.
 */
using BraroLio.Shared.DTOs;

namespace BraroLio.Shared
{
    public interface IConnectorStatuses
    {
        ConnectorStatusDTO GetConnectorStatus(int id);
        void SetConnectorStatus(int id, ConnectorState state);
    }
}
