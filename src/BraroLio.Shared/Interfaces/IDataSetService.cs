/*
 * Builds data sets for connect data sets, drawing on already built sets keyed by int. The batch
 * method also takes connector updates and returns a dictionary, while the single method can build
 * historic data when isHistoric is true.
 */
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Models;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace BraroLio.Shared.Interfaces;

public interface IDataSetService
{
    Task<Dictionary<int, DataSet>> CreateDataSets(IEnumerable<ConnectDataSet> connectDataSets, Dictionary<int, DataSet> dataSets, List<ConnectorDataUpdate> connectorDataUpdates);
    Task<DataSet> CreateDataSet(ConnectDataSet connectDataSet, Dictionary<int, DataSet> dataSets, bool isHistoric = false);
}
