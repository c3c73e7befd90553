/*
 * Aggregates rows for a connect data table. PerInterval turns rows into aggregates per interval,
 * using an optional date column, an initial-run flag and a section name. GetAggregatedSectionData
 * combines typed sections into a single aggregate for a section key, with a flag marking interval
 * data.
 */
using BraroLio.Shared.Database.Aggregation;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DataManipulation.Aggregation.Aggregates;
using BraroLio.Shared.DataManipulation.Sections;
using System.Collections.Generic;
using System.Data;

namespace BraroLio.Shared.Interfaces;

public interface IDataAggregator
{
    IEnumerable<Aggregate> PerInterval(IEnumerable<DataRow> data, IEnumerable<AggregationColumn> aggregationColumns, AggregateInterval interval, ConnectDataTable connectDataTable, string dateColumn = null, bool isInitial = false, string sectionName = "");

    Aggregate GetAggregatedSectionData(
        IEnumerable<ITypedDataSection> typedDataSections,
        IEnumerable<AggregationColumn> aggregationColumns,
        bool isIntervalData,
        ConnectDataTable connectDataTable,
        string sectionKey);
}
