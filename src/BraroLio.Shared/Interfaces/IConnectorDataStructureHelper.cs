/*
 * Asynchronously checks whether a connector data structure is used by a data table structure.
 */
using System.Threading.Tasks;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Interfaces;

public interface IConnectorDataStructureHelper
{
    Task<bool> CheckIfUsedByDataTableDataStructure(ConnectorDataStructure connectorDataStructure);
}
