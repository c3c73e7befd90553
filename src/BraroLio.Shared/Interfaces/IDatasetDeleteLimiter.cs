/*
 * Asynchronously tells whether a connect data set is used by a dashboard.
 */
using BraroLio.Shared.Database.Models;
using System.Threading.Tasks;

namespace BraroLio.Shared.Interfaces;

public interface IDatasetDeleteLimiter
{
    Task<bool> DatasetUsedByDashboard(ConnectDataSet connectDataSet);
}
