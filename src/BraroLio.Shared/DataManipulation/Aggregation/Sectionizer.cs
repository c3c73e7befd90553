/*
 * Builds a tree of named sections from batches of DataRows, grouping rows level by level by the
 * section columns and aggregating each group, and folds repeated batches into one result. AddRows
 * runs Sectionize on each batch and stores its top-level sections in a buffer keyed by name. When
 * a name is already buffered, AddRows passes both sections to MergeSections, which combines rows
 * that share a "_date" value and recurses into child sections by name. GetSections can be called
 * after any number of AddRows calls and returns the buffered sections sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DataManipulation.Aggregation.Aggregates;
using BraroLio.Shared.DataManipulation.Sections;
using BraroLio.Shared.Interfaces;
using Microsoft.Extensions.Logging;

namespace BraroLio.Shared.DataManipulation.Aggregation
{
   public class Sectionizer
    {
        private readonly IDataAggregator _dataAggregator;
        private readonly ConnectDataTable _connectDataTable;
        private readonly List<Database.Aggregation.AggregationColumn> _aggregateColumns;
        private readonly Aggregates.AggregateInterval _interval;
        private readonly string? _dateColumn;
        private readonly bool _isInitial;
        /// <summary>
        /// When set, grouping stops at depth _maxSectionIndex + 1 even if more section columns
        /// exist; when null, the depth comparison in Sectionize is never true.
        /// </summary>
        private readonly int? _maxSectionIndex;
        /// <summary>
        /// Holds one top-level section per name across AddRows calls; a stored section is changed
        /// in place by later merges.
        /// </summary>
        private readonly Dictionary<string, ITypedDataSection> _sectionBuffer = [];

        public Sectionizer(
            IDataAggregator dataAggregator,
            ConnectDataTable connectDataTable,
            List<Database.Aggregation.AggregationColumn> aggregateColumns,
            Aggregates.AggregateInterval interval,
            string? dateColumn = null,
            bool isInitial = false,
            int? maxSectionIndex = null)
        {
            _dataAggregator = dataAggregator;
            _connectDataTable = connectDataTable;
            _aggregateColumns = aggregateColumns;
            _interval = interval;
            _dateColumn = dateColumn;
            _isInitial = isInitial;
            _maxSectionIndex = maxSectionIndex;
        }



        public void AddRows(IEnumerable<DataRow> rows)
        {
            var chunkSections = Sectionize(rows);
            foreach (var section in chunkSections)
            {
                // A name seen for the first time is stored as is, and later batches with that name
                // are merged into this instance.
                if (!_sectionBuffer.TryGetValue(section.Name, out var existing))
                {
                    _sectionBuffer[section.Name] = section;
                }
                else
                {
                    // Merge new aggregated data into the existing one
                    MergeSections(existing, section);
                }
            }
        }

        public List<ITypedDataSection> GetSections()
        {
            // Sorts with the default string comparer, while nested sections are sorted ordinally
            // in Sectionize.
            return _sectionBuffer.Values.OrderBy(s => s.Name).ToList();
        }

        private void MergeSections(ITypedDataSection target, ITypedDataSection source)
        {
            // Merge top-level rows
            foreach (var row in source.Data)
            {
                // Rows are matched on their "_date" value; a row without "_date" has a null key
                // and matches the first existing row whose "_date" is missing or null.
                var dateKey = row.ContainsKey("_date") ? row["_date"].Value : null;

                var existing = target.Data.FirstOrDefault(r =>
                    Equals(r.GetValueOrDefault("_date")?.Value, dateKey));

                // A date not yet present is added as a new row built from the incoming one, with
                // no combining.
                if (existing == null)
                {
                    target.Data.Add(new(row));
                    continue;
                }

                foreach (var aggregateColumn in _aggregateColumns)
                {
                    // Row counts add up like sums whatever their data type.
                    var isCount = aggregateColumn.Type is Database.Aggregation.AggregationColumnType.CountRows or Database.Aggregation.AggregationColumnType.FilterColumn;

                    // Only counts and DateTime, Time and Number columns are combined; other
                    // columns keep the value from the earlier batch.
                    if (!isCount &&
                        aggregateColumn.DataType != DataType.DateTime &&
                        aggregateColumn.DataType != DataType.Time &&
                        aggregateColumn.DataType != DataType.Number)
                        continue;

                    // A column missing from either row is left unchanged.
                    if (!existing.ContainsKey(aggregateColumn.Id) || !row.ContainsKey(aggregateColumn.Id))
                        continue;
                    var oldValue = existing[aggregateColumn.Id].Value;
                    var newValue = row[aggregateColumn.Id].Value;

                    switch (isCount ? Database.Aggregation.AggregationFunction.Sum : aggregateColumn.Function)
                    {
                        case Database.Aggregation.AggregationFunction.Sum:
                            existing[aggregateColumn.Id].Value = DataAggregator.ParseValueFromObject(DataAggregator.GetValue(oldValue, aggregateColumn.DataType) + DataAggregator.GetValue(newValue, aggregateColumn.DataType), aggregateColumn.DataType);
                            break;
                        case Database.Aggregation.AggregationFunction.Min:
                            existing[aggregateColumn.Id].Value = DataAggregator.ParseValueFromObject(Math.Min(DataAggregator.GetValue(oldValue, aggregateColumn.DataType), DataAggregator.GetValue(newValue, aggregateColumn.DataType)), aggregateColumn.DataType);
                            break;
                        case Database.Aggregation.AggregationFunction.Max:
                            existing[aggregateColumn.Id].Value = DataAggregator.ParseValueFromObject(Math.Max(DataAggregator.GetValue(oldValue, aggregateColumn.DataType), DataAggregator.GetValue(newValue, aggregateColumn.DataType)), aggregateColumn.DataType);
                            break;
                        case Database.Aggregation.AggregationFunction.Average:
                            // The average is weighted by each row's "_count": an old average of 10
                            // over 2 rows and a new one of 4 over 1 row give (10*2 + 4*1) / 3 = 8.
                            // "_count" is read here before it is summed after the loop, so every
                            // Average column uses the counts from before the merge.
                            int oldCount = Convert.ToInt32(existing["_count"].Value);
                            int newCount = Convert.ToInt32(row["_count"].Value);

                            existing[aggregateColumn.Id].Value = DataAggregator.ParseValueFromObject((DataAggregator.GetValue(oldValue, aggregateColumn.DataType) * oldCount +
                                                 DataAggregator.GetValue(newValue, aggregateColumn.DataType) * newCount) /
                                                (oldCount + newCount), aggregateColumn.DataType);
                            break;
                        default:
                            break;
                    }
                }

                // Combine count
                existing["_count"].Value =
                Convert.ToInt32(existing["_count"].Value) +
                Convert.ToInt32(row["_count"].Value);
            }

            // Child sections are matched by name and merged recursively; an unmatched child is
            // appended as the same object, so target and source then share it.
            foreach (var srcChild in source.Sections)
            {
                var existingChild = target.Sections.FirstOrDefault(s => s.Name == srcChild.Name);
                if (existingChild == null)
                {
                    target.Sections.Add(srcChild);
                }
                else
                {
                    MergeSections(existingChild, srcChild);
                }
            }

            // Restores date order after new dates were appended; a "_date" that is not a DateTime
            // sorts as DateTime.MinValue, that is first.
            target.Data.Sort((a, b) => (a.GetValueOrDefault("_date")?.Value as DateTime? ?? DateTime.MinValue).CompareTo(b.GetValueOrDefault("_date")?.Value as DateTime? ?? DateTime.MinValue));
        }

        private List<ITypedDataSection> Sectionize(IEnumerable<DataRow> data, int index = 0, string nestedSectionName = "")
        {
            var sections = new List<ITypedDataSection>();
            // The section column for this depth is the one with IsSection set and Index equal to
            // the recursion depth.
            var currentSection = _aggregateColumns.FirstOrDefault(x => x.IsSection && x.Index == index);
            int maxIndex = _aggregateColumns.Max(x => x.Index);

            // With no section column at this depth, or once the depth limit is passed, the rows
            // are aggregated per interval and returned as one unnamed section that holds the rows
            // of all interval results.
            if (currentSection == null || index == _maxSectionIndex + 1)
            {
                var result = _dataAggregator.PerInterval(data, _aggregateColumns, _interval, _connectDataTable, _dateColumn, _isInitial, nestedSectionName);
                return [new TypedDataSection
                {
                    Name = "",
                    Data = [.. result.SelectMany(a => a.Data)]
                }];
            }

            var groups = GetSectionDataGroups(data, currentSection);

            foreach (var group in groups)
            {
                // A null group key becomes an empty section name.
                string groupName = group.Key ?? string.Empty;
                var section = new TypedDataSection
                {
                    Name = groupName,
                    SectionColumnName = currentSection.Name,
                    Data = [],
                    Sections = []
                };

                if (currentSection.Index <= maxIndex)
                {
                    // Recurses one level deeper on this group's rows only, passing the group name
                    // on, then orders the children ordinally.
                    var nested = Sectionize(group, index + 1, groupName);
                    nested.Sort((s1, s2) => string.Compare(s1.Name, s2.Name, StringComparison.Ordinal));
                    section.Sections = nested;
                }

                // The section's own rows are aggregated from its child sections, not from the raw
                // rows.
                var aggregate = _dataAggregator.GetAggregatedSectionData(section.Sections, _aggregateColumns, false, _connectDataTable, groupName);
                section.Data.AddRange(aggregate.Data);
                sections.Add(section);
            }

            // For a Total interval, the outermost call prunes sections that have no children, at
            // every depth.
            if (index == 0 && _interval.Type.Equals(AggregateIntervalType.Total) && _aggregateColumns.Count > 0)
            {
                return RemoveLeafSections(sections).OrderBy(x => x.Name).ToList();
            }

            return sections.OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Groups rows by the value of the current section column. A value that is a collection of
        /// objects puts the row into one group per element, so ["a","b"] places it in both "a" and
        /// "b". A string stays a single key although it is enumerable, and null becomes the empty
        /// key.
        /// </summary>
        private IEnumerable<IGrouping<string, DataRow>> GetSectionDataGroups(IEnumerable<DataRow> data, Database.Aggregation.AggregationColumn currentSection)
        {
            string columnKey = currentSection.ColumnKey;

            if (data.Any()) {
                // The key is resolved against the first row's table only and then used for every
                // row.
                columnKey = CreateColumnKey(data.First(), currentSection.ColumnKey);
            }

            var flattened = data.SelectMany(row =>
            {
                var rawKey = row[columnKey];
                IEnumerable<string> keys = rawKey switch
                {
                    string s => [s],
                    IEnumerable<object> arr => arr.Select(item => item as string ?? item?.ToString() ?? string.Empty),
                    _ => [rawKey?.ToString() ?? string.Empty],
                };

                return keys.Select(key => new { Key = key, Row = row });
            });

            return flattened.GroupBy(x => x.Key, x => x.Row);
        }

        /// <summary>
        /// Keeps a section only when its Sections list is non-empty, then applies the same rule to
        /// that section's children, so sections without children drop out at every depth.
        /// </summary>
        private static List<ITypedDataSection> RemoveLeafSections(List<ITypedDataSection> sections)
        {
            var filteredSections = new List<ITypedDataSection>();

            foreach (var section in sections)
            {
                if (section.Sections != null && section.Sections.Count > 0)
                {
                    if (section.Sections.Count > 0)
                    {
                        filteredSections.Add(section);
                    }

                    // Recursively filter child sections
                    section.Sections = RemoveLeafSections(section.Sections);
                }
            }

            return filteredSections;
        }

        // Assumes that the source columns are aliased 'source.Column' but may have been split when passed to this class
        private string CreateColumnKey(DataRow row, string columnKey)
        {
            // When the table has no column with the full name, the part after the first dot is
            // used, so "source.Column" becomes "Column"; a name without a dot is returned
            // unchanged.
            if (!row.Table.Columns.Contains(columnKey))
            {
                var parts = columnKey.Split(".");
                if (parts.Length > 1)
                {
                    columnKey = parts[1];
                }
                return columnKey;
                
            }

            return columnKey;
        }
    }
}
