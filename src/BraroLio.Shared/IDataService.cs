/*
 * Contract with one operation that updates the connect data sets.
 */
namespace BraroLio.Shared
{
    public interface IDataService
    {
        void UpdateConnectDataSets();
    }
}
