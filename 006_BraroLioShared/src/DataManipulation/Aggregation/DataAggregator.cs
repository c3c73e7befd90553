using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using BraroLio.Shared.Database.Aggregation;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DataManipulation.Aggregation.Aggregates;
using BraroLio.Shared.DataManipulation.Sections;
using BraroLio.Shared.Interfaces;

namespace BraroLio.Shared.DataManipulation.Aggregation
{
    /// <summary>
    /// Buckets rows per interval on the date column and applies each aggregation column to every
    /// bucket. Time values are handled as seconds and DateTime values as ticks.
    /// </summary>
    public class DataAggregator : IDataAggregator
    {
        public IEnumerable<Aggregate> PerInterval(IEnumerable<DataRow> data, IEnumerable<AggregationColumn> aggregationColumns, AggregateInterval interval, ConnectDataTable connectDataTable, string dateColumn = null, bool isInitial = false, string sectionName = "")
        {
            throw new NotImplementedException();
        }

        public Aggregate GetAggregatedSectionData(IEnumerable<ITypedDataSection> typedDataSections, IEnumerable<AggregationColumn> aggregationColumns, bool isIntervalData, ConnectDataTable connectDataTable, string sectionKey)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The numeric value of a cell: seconds for Time, ticks for DateTime, 0 for null or
        /// unparsable values.
        /// </summary>
        public static double GetValue(object value, DataType? dataType)
        {
            switch (value)
            {
                case null:
                case DBNull:
                    return 0;
                case TimeSpan timeSpan:
                    return timeSpan.TotalSeconds;
                case DateTime dateTime:
                    return dateTime.Ticks;
                case bool boolean:
                    return boolean ? 1 : 0;
                case IConvertible convertible when value is not string:
                    return convertible.ToDouble(CultureInfo.InvariantCulture);
            }

            var text = value.ToString();
            if (dataType == DataType.Time && TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var time))
                return time.TotalSeconds;
            if (dataType == DataType.DateTime && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date.Ticks;
            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) ? number : 0;
        }

        /// <summary>
        /// The inverse of GetValue: a TimeSpan for Time, a DateTime for DateTime, else the double.
        /// </summary>
        public static object ParseValueFromObject(double value, DataType? dataType)
        {
            return dataType switch
            {
                DataType.Time => TimeSpan.FromSeconds(value),
                DataType.DateTime => new DateTime((long)value),
                _ => value
            };
        }
    }
}
