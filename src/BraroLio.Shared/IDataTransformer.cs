/*
 * Asynchronous transform step run for one connect data set by id.
 */
using System.Threading.Tasks;

namespace BraroLio.Shared
{
    public interface IDataTransformer
    {
        Task Execute(int connectDataSetId);
    }
}
