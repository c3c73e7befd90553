using BraroLio.Shared.DataManipulation.DataEditing;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models;
using Finbuckle.MultiTenant;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// Describes the data retrieval and manipulation from a datasource
/// </summary>
[MultiTenant]
public class ConnectDataTableDataStructure : ICloneable<ConnectDataTableDataStructure>, ISoftDeletable
{
	/// <summary>
	/// ID of the target structure
	/// </summary>
	public int Id { get; set; }

	/// <summary>
	/// Gets the unique key for this data table data structure
	/// </summary>
	public string Key => Type == ConnectDataTableDataStructureType.Merge ? $"merge_{Id}" : Type == ConnectDataTableDataStructureType.Child ? $"child_{Id}" : $"base_{Id}";

	/// <summary>
	/// Name of the target structure
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	public string Name { get; set; }

	/// <summary>
	/// Gets or set the filter to be applied to the extracted data
	/// </summary>
	/// <remarks>
	/// <para>The filter expression is evaluated agains this data structure instance</para>
	/// </remarks>
	[Column(TypeName = "jsonb")]
	public List<FilterRow> Filter { get; set; }

	/// <summary>
	/// The id of the data structure, this instance belongs to
	/// </summary>
	public int DataTableId { get; set; }

	/// <summary>
	/// The data structure, this instance belongs to
	/// </summary>
	[JsonIgnore]
	public ConnectDataTable DataTable { get; set; }

	/// <summary>
	/// The id of the data structure of the cloudifier cluster used to extract this instances data from
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	[Range(1, Int32.MaxValue, ErrorMessage = "EMPTY")]
	public int ConnectorDataStructureId { get; set; }

	/// <summary>
	/// The data structure of the cloudifier cluster used to extract this instances data from
	/// </summary>
	public ConnectorDataStructure ConnectorDataStructure { get; set; }

	/// <summary>
	/// <para>Gets or sets the type of the data structure instance</para>
	/// <para><see cref="ConnectDataTableDataStructureType.Child"/> indicates a child data structure instance to a hosting parent data structure instance, that is extracted from a local data structure</para>
	/// <para><see cref="ConnectDataTableDataStructureType.Merge"/> indicates a additional data structure instance to extend the referring data structure instance by data into a single data source, that is extracted from a local data structure</para>
	/// <para><see cref="ConnectDataTableDataStructureType.Source"/> indicates the root of the data structure instance, that is extracted from a local data structure</para>
	/// </summary>
	[Required]
	public ConnectDataTableDataStructureType Type { get; set; }

	/// <summary>
	/// The id of the data structure instance, this data structure instance is either a merge target or a child of
	/// </summary>
	/// <remarks>
	/// Not required only if this data structure instance represents the root of the data structure instance tree
	/// </remarks>
	public int? SourceDataStructureId { get; set; }

	/// <summary>
	/// The data structure instance, this data structure instance is se either a merge target or a child of
	/// </summary>
	/// <remarks>
	/// Not required only if this data structure instance represents the root of the data structure instance tree
	/// </remarks>
	[JsonIgnore]
	public ConnectDataTableDataStructure SourceDataStructure { get; set; }

	/// <summary>
	/// The id of the column in the data structure instance, this data structure instance is either a merge target or a child of, that references this data structure instance
	/// </summary>
	/// <remarks>
	/// Not required only if this data structure instance represents the root of the data structure instance tree
	/// </remarks>
	public int? SourceColumnId { get; set; }

	/// <summary>
	/// The column in the data structure instance, this data structure instance is either a merge target or a child of, that references this data structure instance
	/// </summary>
	/// <remarks>
	/// Not required only if this data structure instance represents the root of the data structure instance tree
	/// </remarks>
	[JsonIgnore]
	public Column SourceColumn { get; set; }

	/// <summary>
	/// The id of the column in this data structure instance, which references the source data structure instance this data structure instance is either a merge target or a child of
	/// </summary>
	/// <remarks>
	/// Not required only if this data structure instance represents the root of the data structure instance tree
	/// </remarks>
	public int? ColumnId { get; set; }

	/// <summary>
	///  The column in this data structure instance, which references the source data structure instance this data structure instance is either a merge target or a child of
	/// </summary>
	/// <remarks>
	/// Not required only if this data structure instance represents the root of the data structure instance tree
	/// </remarks>
	[JsonIgnore]
	public Column Column { get; set; }

	/// <summary>
	/// Gets the additional columns user to edit the data provided by this instance
	/// </summary>
	public List<DataEditorColumn> DataEditorColumns { get; set; }

	/// <summary>
	/// Gets the additional rows to be added to this instances datasource
	/// </summary>
	public List<DataEditorRow> DataEditorRows { get; set; }

	/// <summary>
	/// Gets the additional targets to be merged into this instances datasource
	/// </summary>
	public List<ConnectDataTableDataStructure> Targets { get; set; } = new List<ConnectDataTableDataStructure>();

	/// <summary>
	/// Gets among other columns that need to be aggregated, the aggregation column to be used to determine the grouping rows
	/// </summary>
	public string AggregationCountColumnKey { get; set; }

	/// <summary>
	/// Value indicating whether the <see cref="ConnectDataTableDataStructure"/> was deleted.
	/// </summary>
	public bool IsDeleted { get; set; }

	/// <summary>
	/// Date on which the <see cref="ConnectDataTableDataStructure"/> was marked as deleted.
	/// </summary>
	public DateTime DeleteDate { get; set; }

	/// <summary>
	/// Tenant ID for this object
	/// </summary>
	[JsonIgnore]
	public string TenantId { get; set; }

	/// <summary>
	/// Returns the key of the to be used name column
	/// </summary>
	public string GetNameColumnKey(string tableName)
	{
		string uniqueName = string.Empty;

		if (this.DataEditorColumns != null)
		{
			// The first data editor column flagged as name key wins, and it is taken only from
			// this instance's own editor columns, never from merges. The key is used as it stands,
			// without a structure prefix.
			uniqueName = this.DataEditorColumns.FirstOrDefault(x => x.NameKey)?.Key;
		}

		if (uniqueName.IsNullOrEmpty())
		{
			// Falls back to the data structure's own columns only when no data editor column is a
			// name key, or when the first such editor column has a null or empty key. The lookup
			// includes merges but not children and prefixes each key with its structure key.
			// Ordering by key first makes the pick stable, e.g. "base_3.col_7" is chosen before
			// "merge_5.col_2".
			var column = GetColumns(true, false, true).OrderBy(x=>x.Key).FirstOrDefault(x => x.NameKey);

			if (column == null)
			{
				// An empty string, never null, means that no name key column exists. The tableName
				// argument is not used when picking the key.
				return "";
			}

			return column.Key??"";
		}

		return uniqueName;
	}

	/// <summary>
	/// Returns the columns for this data structure, including its merges and child data
	/// </summary>
	public List<IColumn> GetColumns(bool includeMerges = true, bool includeChilds = false, bool addStructureKey = false)
	{
		return GetColumns(this, includeMerges, includeChilds, addStructureKey);
	}

	/// <summary>
	/// Returns the columns for this table, including its merges and child data
	/// </summary>
	List<IColumn> GetColumns(ConnectDataTableDataStructure structure, bool includeMerges, bool includeChilds, bool addStructureKey)
	{
		List<IColumn> cols = new List<IColumn>();

		// Merge targets are collected first, then children, then this structure's connector
		// columns, and last its editor columns. A caller that relies on list order gets nested
		// columns ahead of the structure's own columns.
		if (includeMerges && structure.Targets != null)
		{
			// Recursion follows Targets without tracking visited nodes, so a cycle among targets
			// would recurse until the stack overflows.
			foreach (var item in structure.Targets.Where(x=>x.Type == ConnectDataTableDataStructureType.Merge))
			{
				cols.AddRange(GetColumns(item, includeMerges, includeChilds, addStructureKey));
			}
		}

		if (includeChilds && structure.Targets != null)
		{
			foreach (var item in structure.Targets.Where(x => x.Type == ConnectDataTableDataStructureType.Child))
			{
				cols.AddRange(GetColumns(item, includeMerges, includeChilds, addStructureKey));
			}
		}

		if (structure.ConnectorDataStructure != null && structure.ConnectorDataStructure.DataStructure != null && structure.ConnectorDataStructure.DataStructure.Columns != null)
		{
			foreach (var item in structure.ConnectorDataStructure.DataStructure.Columns)
			{
				// With addStructureKey set, the key becomes the instance key plus the column key,
				// e.g. "merge_5.col_12". This keeps columns from different instances distinct when
				// they share a column id.
				var key = addStructureKey ? structure.Key+"."+item.Key : item.Key;
				// Only a structure whose Type is not the enum default gets its name prefixed with
				// the structure name. Given the key prefixes "base_", "merge_" and "child_", a
				// root instance keeps bare column names while a merge shows names like
				// "Orders.Amount".
				var name = structure.Type != default ? structure.Name + "." + item.Name : item.Name;

				// A new column object is built, so later edits to it never reach the source
				// Column. Only the id, key, name, name key flag, list flag and type are carried
				// over.
				DataTableDataStructureColumn col = new()
				{
					Id = item.Id,
					Key = key,
					Name = name,
					NameKey = item.NameKey,
					IsList = item.IsList,
					Type = item.Type
				};

				cols.Add(col);
			}
		}

		if(structure.DataEditorColumns != null && structure.DataEditorColumns.Any())
		{
			// Only this structure's own editor columns: those of its merges and children were
			// added by the recursive calls above, as the flags ask.
			cols.AddRange(structure.DataEditorColumns);
		}

		return cols;
	}

	/// <summary>
	/// Returns the columns for this data structure, including its merges and child data
	/// </summary>
	public List<DataEditorColumn> GetDataEditorColumns(bool includeMerges = true, bool includeChilds = false)
	{
		return GetDataEditorColumns(this, includeMerges, includeChilds);
	}

	/// <summary>
	/// Returns the columns for this table, including its merges and child data
	/// </summary>
	List<DataEditorColumn> GetDataEditorColumns(ConnectDataTableDataStructure structure, bool includeMerges, bool includeChilds)
	{
		List<DataEditorColumn> cols = new List<DataEditorColumn>();

		if (includeMerges && structure.Targets != null)
		{
			foreach (var item in structure.Targets.Where(x => x.Type == ConnectDataTableDataStructureType.Merge))
			{
				cols.AddRange(GetDataEditorColumns(item, includeMerges, includeChilds));
			}
		}

		if (includeChilds && structure.Targets != null)
		{
			foreach (var item in structure.Targets.Where(x => x.Type == ConnectDataTableDataStructureType.Child))
			{
				cols.AddRange(GetDataEditorColumns(item, includeMerges, includeChilds));
			}
		}

		if (structure.DataEditorColumns != null)
		{
			// The structure's own editor columns come after those of its merges and children,
			// matching the order used in GetColumns.
			cols.AddRange(structure.DataEditorColumns);
		}

		return cols;
	}

	/// <summary>
	/// Copies the structure, referencing the same related elements
	/// </summary>
	public ConnectDataTableDataStructure Clone()
	{
		// This is a shallow copy: Targets, Filter, the editor columns and rows, the aggregation
		// columns and the navigation objects are shared with the source. The soft delete fields
		// and TenantId are not copied and start at their defaults.
		return new ConnectDataTableDataStructure
		{
			Column = this.Column,
			ColumnId = this.ColumnId,
			ConnectorDataStructure = this.ConnectorDataStructure,
			ConnectorDataStructureId = this.ConnectorDataStructureId,
			Filter = this.Filter,
			DataTable = this.DataTable,
			DataTableId = this.DataTableId,
			Id = this.Id,
			Name = this.Name,
			SourceColumn = this.SourceColumn,
			SourceColumnId = this.SourceColumnId,
			SourceDataStructure = this.SourceDataStructure,
			SourceDataStructureId = this.SourceDataStructureId,
			Targets = this.Targets,
			Type = this.Type,
			DataEditorColumns = this.DataEditorColumns,
			DataEditorRows = this.DataEditorRows,
			AggregationColumns = this.AggregationColumns,
			AggregationCountColumnKey = this.AggregationCountColumnKey
		};
	}

	/// <summary>
	/// Gets or sets a collection of columns to be aggregated and the related aggregate method
	/// </summary>
	[Column(TypeName = "jsonb")]
	public List<Aggregation.AggregationColumn> AggregationColumns { get; set; } = new List<Aggregation.AggregationColumn>();
}
