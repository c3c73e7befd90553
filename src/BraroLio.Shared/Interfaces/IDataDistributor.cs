/*
 * Asynchronous distribution step run for one connect data set by id.
 */
using System.Threading.Tasks;

namespace BraroLio.Shared.Interfaces;

public interface IDataDistributor
{
    Task Execute(int connectDataSetId);
}
