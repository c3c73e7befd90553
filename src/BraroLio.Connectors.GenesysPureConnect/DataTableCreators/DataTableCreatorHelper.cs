/*
 * Stateless helpers shared by the agent and skill table creators. They seed row dictionaries with
 * zero defaults, turn timestamps into elapsed time, and compute service-level percentages from
 * values already placed in a row.
 */
using BraroLio.Connectors.GenesysPureConnect.Interfaces;
using BraroLio.Connectors.GenesysPureConnect.Models.Interfaces;
using BraroLio.Shared.Database.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraroLio.Connectors.GenesysPureConnect.DataTableCreators
{
    public class DataTableCreatorHelper : IDataTableCreatorHelper
    {
        public Dictionary<string, object> GetDefaultDataDict(List<Column> columns, string identifier)
        {
            var defaultDataDict = new Dictionary<string, object>();

            //Add server fields
            foreach (var column in columns)
            {
                // This is a substring match, so the identifier can sit anywhere in OriginalName.
                // The default is a boxed int 0. Two columns with the same OriginalName make Add
                // throw.
                if (column.OriginalName.Contains(identifier))
                {
                    defaultDataDict.Add(column.OriginalName, 0);
                }
            }

            return defaultDataDict;
        }

        public TimeSpan GetTimeDifference(DateTime compareTime)
        {
            if (compareTime == default(DateTime))
            {
                return TimeSpan.Zero;
            }

            // Uses local time. Rebuilding the TimeSpan from its parts drops sub-second precision,
            // so a gap of 1.02:03:04.567 becomes 1.02:03:04. A compareTime in the future gives
            // negative parts.
            var diff = DateTime.Now - compareTime;
            return new TimeSpan(diff.Days, diff.Hours, diff.Minutes, diff.Seconds);
        }

        public TimeSpan GetLongestWaitTime(IIceLibData iceLibData, string timeObjectKey)
        {
            // Returns zero for a null object, a null date dictionary, a missing key or a default
            // date, so callers never have to check these cases.
            if (iceLibData == null || iceLibData.CurrentLongestWaitingDate == null)
                return TimeSpan.Zero;

            var currentLongestWaitingDates = iceLibData.CurrentLongestWaitingDate;

            if (!currentLongestWaitingDates.ContainsKey(timeObjectKey) || currentLongestWaitingDates[timeObjectKey] == default(DateTime))
                return TimeSpan.Zero;

            var diff = DateTime.Now - currentLongestWaitingDates[timeObjectKey];

            return new TimeSpan(diff.Days, diff.Hours, diff.Minutes, diff.Seconds);
        }

        public double ComputeServiceLevel(Dictionary<string, object> data, string withinServiceLevelKey, string notWithinServiceLevelKey)
        {
            if(!data.ContainsKey(withinServiceLevelKey) || !data.ContainsKey(notWithinServiceLevelKey))
            {
                return 0;
            }

            var withinServiceLevelParseSuccess = double.TryParse(data[withinServiceLevelKey].ToString(), out var withinServiceLevel);
            var notWithinServiceLevelParseSuccess = double.TryParse(data[notWithinServiceLevelKey].ToString(), out var notWithinServiceLevel);

            // Both counts at zero would divide by zero, so 0 is returned. A value whose string
            // form is not numeric also gives 0.
            if (!withinServiceLevelParseSuccess || !notWithinServiceLevelParseSuccess || (withinServiceLevel == 0 && notWithinServiceLevel == 0))
            {
                return 0;
            }

            // For example, 45 within and 15 missed gives 45 / 60 * 100 = 75.
            return (withinServiceLevel / (withinServiceLevel + notWithinServiceLevel)) * 100;
        }
    }
}
