/*
 * Looks up a base data structure id, which can be null, for a given id. It also checks
 * asynchronously whether a base or merge structure is used by a connect data set's calculations.
 */
using System.Threading.Tasks;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Interfaces;

public interface IConnectDataTableDataStructureHelper
{
    int? GetBaseDataStructureId(int id);
    Task<bool> BaseDataTableDataStructureIsUsedByConnectDataSetCalculation(ConnectDataTableDataStructure dataTableDataStructure, int connectDataSetId);
    Task<bool> MergeDataTableDataStructureIsUsedByConnectDataSetCalculation(ConnectDataTableDataStructure dataTableDataStructure, int connectDataSetId);
}
