using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using BraroLio.Shared.Database.Aggregation;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DataManipulation.Aggregation.Aggregates;
using BraroLio.Shared.DataManipulation.Sections;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;

namespace BraroLio.Shared.DataManipulation.Aggregation
{
    /// <summary>
    /// Buckets rows per interval on the date column and applies each aggregation column to every
    /// bucket. Time values are handled as seconds and DateTime values as ticks.
    /// </summary>
    public class DataAggregator : IDataAggregator
    {
        private readonly IQuerier _querier;

        public DataAggregator(IQuerier querier)
        {
            _querier = querier;
        }

        /// <summary>
        /// Gives one Aggregate with a single row per interval, in date order. None and Total put
        /// all rows into one interval; so does a missing date column. Rows whose date cannot be
        /// read share an interval whose "_date" is null. sectionName is handed to each column's
        /// ValueFunction; isInitial is not used.
        /// </summary>
        public IEnumerable<Aggregate> PerInterval(IEnumerable<DataRow> data, IEnumerable<AggregationColumn> aggregationColumns, AggregateInterval interval, ConnectDataTable connectDataTable, string dateColumn = null, bool isInitial = false, string sectionName = "")
        {
            var rows = data.ToList();
            var columns = aggregationColumns.Where(x => x.Id != null).ToList();
            // The filter columns are resolved once, and only when some column has a filter.
            var filterColumns = new Lazy<Dictionary<string, IColumn>>(() => _querier.GetColumnsFromTable(rows[0].Table.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList(), connectDataTable));
            var aggregates = new List<Aggregate>();

            foreach (var bucket in rows.GroupBy(row => GetIntervalStart(GetDate(row, dateColumn), interval)).OrderBy(x => x.Key ?? DateTime.MinValue))
            {
                var bucketRows = bucket.ToList();
                var aggregateRow = new Dictionary<string, TypedDataColumn>
                {
                    ["_date"] = new TypedDataColumn { Value = bucket.Key },
                    ["_count"] = new TypedDataColumn { Value = bucketRows.Count }
                };

                foreach (var column in columns)
                    aggregateRow[column.Id] = new TypedDataColumn { Value = AggregateColumn(bucketRows, column, interval, bucket.Key, dateColumn, sectionName, filterColumns) };

                aggregates.Add(new Aggregate { Data = [aggregateRow] });
            }

            return aggregates;
        }

        /// <summary>
        /// Combines the rows of the given sections into one row, or with isIntervalData into one
        /// row per "_date". Counts and sums add up, averages are weighted by "_count", Min, Max and
        /// TimeStamp take the extreme, and any other column keeps the first value found.
        /// </summary>
        public Aggregate GetAggregatedSectionData(IEnumerable<ITypedDataSection> typedDataSections, IEnumerable<AggregationColumn> aggregationColumns, bool isIntervalData, ConnectDataTable connectDataTable, string sectionKey)
        {
            var columns = aggregationColumns.Where(x => x.Id != null).ToList();
            var aggregate = new Aggregate();
            var groups = typedDataSections.SelectMany(x => x.Data)
                .GroupBy(row => isIntervalData && row.TryGetValue("_date", out var date) ? date.Value : null);

            foreach (var group in groups.OrderBy(x => x.Key as DateTime? ?? DateTime.MinValue))
            {
                var rows = group.ToList();
                var counts = rows.Select(row => row.TryGetValue("_count", out var count) ? Convert.ToInt32(count.Value) : 0).ToList();
                var aggregateRow = new Dictionary<string, TypedDataColumn>
                {
                    ["_date"] = new TypedDataColumn { Value = group.Key },
                    ["_count"] = new TypedDataColumn { Value = counts.Sum() }
                };

                foreach (var column in columns)
                {
                    var values = rows.Select(row => row.TryGetValue(column.Id, out var cell) ? cell.Value : null).ToList();
                    aggregateRow[column.Id] = new TypedDataColumn { Value = CombineValues(column, values, counts) };
                }

                aggregate.Data.Add(aggregateRow);
            }

            return aggregate;
        }

        private object AggregateColumn(List<DataRow> rows, AggregationColumn column, AggregateInterval interval, DateTime? intervalStart, string dateColumn, string sectionName, Lazy<Dictionary<string, IColumn>> filterColumns)
        {
            var filters = column.Filter?.Where(x => !x.FilterColumn.IsNullOrEmpty()).ToList();
            var filteredRows = filters.IsNullOrEmpty() ? rows : rows.Where(row => _querier.CheckFilterOnRow(name => row[name], filters, filterColumns.Value)).ToList();
            var values = filteredRows.Select(row => GetCellValue(row, column, sectionName)).Where(x => x != null).ToList();

            switch (column.Type)
            {
                // CountRows counts every row of the interval, FilterColumn only those its filter keeps.
                case AggregationColumnType.CountRows:
                    return (double)rows.Count;
                case AggregationColumnType.FilterColumn:
                    return (double)filteredRows.Count;
                case AggregationColumnType.Interval:
                    var mapping = column.IntervalMapping?.FirstOrDefault(x => x.Interval != null && x.Interval.Type == interval.Type && x.Interval.Amount == interval.Amount);
                    return mapping != null ? mapping.Value : intervalStart;
                // The latest date of the interval.
                case AggregationColumnType.TimeStamp:
                    var dates = rows.Select(row => GetDate(row, dateColumn)).Where(x => x != null).ToList();
                    return dates.Count == 0 ? null : dates.Max();
                // The change from the first to the last value, in row order.
                case AggregationColumnType.Difference:
                    return values.Count == 0 ? null : ParseValueFromObject(GetValue(values[^1], column.DataType) - GetValue(values[0], column.DataType), column.DataType);
            }

            if (values.Count == 0)
                return column.Function == AggregationFunction.Sum ? ParseValueFromObject(0, column.DataType) : null;

            var numbers = values.Select(x => GetValue(x, column.DataType)).ToList();
            return column.Function switch
            {
                AggregationFunction.Sum => ParseValueFromObject(numbers.Sum(), column.DataType),
                AggregationFunction.Average => ParseValueFromObject(numbers.Average(), column.DataType),
                AggregationFunction.Min => ParseValueFromObject(numbers.Min(), column.DataType),
                AggregationFunction.Max => ParseValueFromObject(numbers.Max(), column.DataType),
                // Value and None keep the last value of the interval.
                _ => values[^1]
            };
        }

        private static object CombineValues(AggregationColumn column, List<object> values, List<int> counts)
        {
            var present = Enumerable.Range(0, values.Count).Where(i => values[i] != null).ToList();
            if (present.Count == 0)
                return null;

            var isCount = column.Type is AggregationColumnType.CountRows or AggregationColumnType.FilterColumn;
            var dataType = isCount ? DataType.Number : column.Type == AggregationColumnType.TimeStamp ? DataType.DateTime : column.DataType;
            var function = isCount || column.Type == AggregationColumnType.Difference ? AggregationFunction.Sum
                : column.Type == AggregationColumnType.TimeStamp ? AggregationFunction.Max
                : column.Type == AggregationColumnType.Interval ? AggregationFunction.Value
                : column.Function;

            switch (function)
            {
                case AggregationFunction.Sum:
                    return ParseValueFromObject(present.Sum(i => GetValue(values[i], dataType)), dataType);
                case AggregationFunction.Min:
                    return ParseValueFromObject(present.Min(i => GetValue(values[i], dataType)), dataType);
                case AggregationFunction.Max:
                    return ParseValueFromObject(present.Max(i => GetValue(values[i], dataType)), dataType);
                case AggregationFunction.Average:
                    var total = present.Sum(i => counts[i]);
                    return total == 0 ? null : ParseValueFromObject(present.Sum(i => GetValue(values[i], dataType) * counts[i]) / total, dataType);
                default:
                    return values[present[0]];
            }
        }

        private static object GetCellValue(DataRow row, AggregationColumn column, string sectionName)
        {
            if (column.ValueFunction != null)
                return column.ValueFunction(row, sectionName);

            var key = column.ColumnKey == null ? null : ResolveColumnKey(row, column.ColumnKey);
            if (key == null || !row.Table.Columns.Contains(key) || row[key] is DBNull)
                return null;
            return row[key];
        }

        private static DateTime? GetDate(DataRow row, string dateColumn)
        {
            var key = dateColumn == null ? null : ResolveColumnKey(row, dateColumn);
            if (key == null || !row.Table.Columns.Contains(key))
                return null;

            return row[key] switch
            {
                DateTime date => date,
                string text when DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) => date,
                _ => null
            };
        }

        private static DateTime? GetIntervalStart(DateTime? date, AggregateInterval interval)
        {
            if (date == null)
                return null;

            var value = date.Value;
            var amount = Math.Max(interval.Amount, 1);
            var minutes = value.Hour * 60 + value.Minute;
            return interval.Type switch
            {
                AggregateIntervalType.PerYear => new DateTime(value.Year, 1, 1, 0, 0, 0, value.Kind),
                AggregateIntervalType.PerMonth => new DateTime(value.Year, value.Month, 1, 0, 0, 0, value.Kind),
                AggregateIntervalType.PerDay => value.Date,
                AggregateIntervalType.PerAmountOfHours => value.Date.AddHours(value.Hour - value.Hour % amount),
                AggregateIntervalType.PerAmountOfMinutes => value.Date.AddMinutes(minutes - minutes % amount),
                _ => null
            };
        }

        // Like the Sectionizer, a key 'source.Column' falls back to 'Column' when the table has no
        // column of the full name.
        private static string ResolveColumnKey(DataRow row, string columnKey)
        {
            if (row.Table.Columns.Contains(columnKey))
                return columnKey;
            var parts = columnKey.Split('.');
            return parts.Length > 1 ? parts[1] : columnKey;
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
