/*
 * Declares helpers for data-table rows: default values per column, elapsed times, an IIceLibData
 * item's longest wait time for a key, and a service level from two entries of a row dictionary.
 */
using BraroLio.Connectors.GenesysPureConnect.Models.Interfaces;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Connectors.GenesysPureConnect.Interfaces
{
    public interface IDataTableCreatorHelper
    {
        Dictionary<string, object> GetDefaultDataDict(List<Column> columns, string identifier);
        TimeSpan GetTimeDifference(DateTime compareTime);
        TimeSpan GetLongestWaitTime(IIceLibData iceLibData, string timeObjectKey);
        double ComputeServiceLevel(Dictionary<string, object> data, string withinServiceLevelKey, string notWithinServiceLevelKey);
    }
}
