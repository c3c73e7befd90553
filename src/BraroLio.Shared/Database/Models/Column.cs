using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using Finbuckle.MultiTenant;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// Model of a cloudifier object of type 'column'
/// </summary>
[MultiTenant]
public class Column : ICloneable<Column>, IColumn
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public int Id { get; set; }

	/// <summary>
	/// If true, the column is a system column
	/// </summary>
	public bool SystemColumn { get; set; }

	/// <summary>
	/// Gets the unique key
	/// </summary>
	public string Key => $"col_{Id}";

	/// <summary>
	/// The id of the data structure, this column belongs to
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	[Range(1, Int32.MaxValue, ErrorMessage = "Please enter a value bigger than {1}")]
	public int DataStructureId { get; set; }

	/// <summary>
	/// The name
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	[StringLength(1000)]
	public string Name { get; set; }

	/// <summary>
	/// The original name, e.g. from import file
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	[StringLength(1000)]
	public string OriginalName { get; set; }

	/// <summary>
	/// The default value
	/// </summary>
	public string Default { get; set; }

	/// <summary>
	/// The override value
	/// </summary>
	public string Override { get; set; }

	/// <summary>
	/// The data type of the column
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	public DataType Type { get; set; }

	/// <summary>
	/// If true, the value within this column is the primary key of the object.
	/// Each data structure must have a primary key column.
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	public bool PrimaryKey { get; set; }

	/// <summary>
	/// If true, the value within this column is being used for validation and reconciliation (i. e. E-Mail)
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	public bool NameKey { get; set; }

	/// <summary>
	/// Gets or sets if the column is expected to contain an array.
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	public bool IsList { get; set; }

	/// <summary>
	/// Gets or sets if the column is expected to contain a dictionary.
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	public bool IsDictionary { get; set; }

	/// <summary>
	/// Gets or sets if the column is expected to contain an entity. In this case, a mapping between this entity and a hosting entity has to exist
	/// </summary>
	/// <remarks>
	/// <para>This is also possible for data structures and columns that already have a mapping - then a new mapping to a second entity will be created</para>
	/// <para>Some structure mapping examples with the mappings flag demonstrated in brackets behind:</para>
	///	<para>   - users within roles - users has 2 mappings, role has no mappings</para>
	///	<para>   - roles within users - roles has no mappings, user has 2 mappings</para>
	///	<para>   - users within users (for user to manager or assistants) - users has 3 mappings, users also has 3 mappings</para>
	///	<para>   - users within users, multiple managers possible - users has 3 mappings, users also has 4 mappings</para>
	/// </remarks>
	[Range(1, Int32.MaxValue, ErrorMessage = "Please enter a value bigger than {1}")]
	public int? ChildDataStructureId { get; set; }

	/// <summary>
	/// If the value of the column is a composite value containing a sub structure, then this the identifier of the sub structure
	/// </summary>
	/// <remarks>
	/// Length of the ChildDataStructures list needs to correspond with the nullable range of parent ids
	/// </remarks>
	public DataStructure ChildDataStructure { get; set; }

	/// <summary>
	/// Tenant ID for this object
	/// </summary>
	[JsonIgnore]
	public string TenantId { get; set; }

	/// <summary>
	/// The id of the column name by which the child object is identified in the parent data structures instance list.
	/// That means the column contains the second side of the mapping, while the parent data structure contains the first side
	/// </summary>
	/// <remarks>
	///	<para>Some examples with the mappings flag demonstrated in brackets behind:</para>
	///	<para>   - users within roles - users has 2 mappings, role has no mappings</para>
	///	<para>   - roles within users - roles has no mappings, user has 2 mappings</para>
	///	<para>   - users within users (for user to manager or assistants) - users has 3 mappings, users also has 3 mappings</para>
	///	<para>   - users within users, multiple managers possible - users has 3 mappings, users also has 4 mappings</para>
	///	<para>Now if you consider the first example, users have 2 mappings (one to itself and another to roles). 
	/// Users is the parent data structure and therefore both mappings have to be in the parent, which means two columns of type entity need to exist there (in this example, standin_for and roles). 
	/// Roles is the child object and the mapping to the child object is saved in a column with ChildDataStructureForeignColumnId set to standin_for and ChildDataStructureSourceColumnId set to roles.
	/// The mapping to the user itself is therefore saved with ChildDataStructureForeignColumnId set to roles and ChildDataStructureSourceColumnId set to standin_for</para>
	/// </remarks>
	public int? ChildDataStructureForeignColumnId { get; set; }

	/// <summary>
	/// The column entry of the identifying foreign column
	/// </summary>
	[JsonIgnore]
	public Column ChildDataStructureForeignColumn { get; set; }

	/// <summary>
	/// The id of the column where the value was mapped from. This is the second side of the mapping, while the foreign column is the first side
	/// </summary>
	public int? ChildDataStructureSourceColumnId { get; set; }

	/// <summary>
	/// The column entry of the identifying foreign column
	/// </summary>
	[JsonIgnore]
	public Column ChildDataStructureSourceColumn { get; set; }

    /// <summary>
    /// In the case of a file upload, the column name that contains the file content
    /// </summary>
    public string FileContentColumn { get; set; }

    /// <summary>
    /// Copies the column, referencing the same related elements
    /// </summary>
    public Column Clone()
	{
		// This is a shallow copy: ChildDataStructure and the foreign and source columns stay
		// shared with the original.
		return new Column()
		{
			Id = this.Id,
			SystemColumn = this.SystemColumn,
			DataStructureId = this.DataStructureId,
			Name = this.Name,
			OriginalName = this.OriginalName,
			Default = this.Default,
			Override = this.Override,
			Type = this.Type,
			PrimaryKey = this.PrimaryKey,
			NameKey = this.NameKey,
			IsList = this.IsList,
			IsDictionary = this.IsDictionary,
			ChildDataStructureId = this.ChildDataStructureId,
			ChildDataStructure = this.ChildDataStructure,
			ChildDataStructureForeignColumnId = this.ChildDataStructureForeignColumnId,
			ChildDataStructureForeignColumn = this.ChildDataStructureForeignColumn,
			ChildDataStructureSourceColumnId = this.ChildDataStructureSourceColumnId,
			ChildDataStructureSourceColumn = this.ChildDataStructureSourceColumn,
            FileContentColumn = this.FileContentColumn,
			TenantId = TenantId
		};
	}

	/// <inheritdoc />
	public override bool Equals(object obj)
	{
		var column = obj as Column;

		if (column == null)
		{
			return false;
		}

		if (this.Id != column.Id) return false;
		// Key is derived from Id, so this check can only fail when Id already differs.
		if (this.Key != column.Key) return false;
		if (this.DataStructureId != column.DataStructureId) return false;
		if (this.Name != column.Name) return false;
		if (this.OriginalName != column.OriginalName) return false;
		if (this.Default != column.Default) return false;
		if (this.Override != column.Override) return false;
		if (this.Type != column.Type) return false;
		if (this.PrimaryKey != column.PrimaryKey) return false;
		if (this.NameKey != column.NameKey) return false;
		if (this.IsList != column.IsList) return false;
		if (this.ChildDataStructureId != column.ChildDataStructureId) return false;
		// Navigation objects are compared only when this side has one loaded. A null on this side
		// skips the check, so equality can be asymmetric when only one side has the navigation
		// loaded.
		if (this.ChildDataStructure != null && this.ChildDataStructure.Equals(column.ChildDataStructure) == false) return false;
		if (this.ChildDataStructureForeignColumnId != column.ChildDataStructureForeignColumnId) return false;
		if (this.ChildDataStructureForeignColumn != null && this.ChildDataStructureForeignColumn.Equals(column.ChildDataStructureForeignColumn)==false) return false;
		if (this.ChildDataStructureSourceColumnId != column.ChildDataStructureSourceColumnId) return false;
		if (this.ChildDataStructureSourceColumn != null && this.ChildDataStructureSourceColumn.Equals(column.ChildDataStructureSourceColumn) == false) return false;
        // SystemColumn, IsDictionary and TenantId are not compared, so columns that differ only in
        // those still count as equal.
        if (this.FileContentColumn != column.FileContentColumn) return false;

		return true;
	}

	/// <inheritdoc />
	public override int GetHashCode()
	{
		// The hash leaves out the navigation objects, because Equals can skip them when one side
		// is null. It still covers every scalar that Equals compares, so equal columns keep equal
		// hashes.
		HashCode constructedHash = new HashCode();
		constructedHash.Add(Id);
		constructedHash.Add(this.Key);
		constructedHash.Add(DataStructureId);
		constructedHash.Add(Name);
		constructedHash.Add(OriginalName);
		constructedHash.Add(Default);
		constructedHash.Add(Override);
		constructedHash.Add(Type);
		constructedHash.Add(PrimaryKey);
		constructedHash.Add(NameKey);
		constructedHash.Add(IsList);
		constructedHash.Add(ChildDataStructureId);
		constructedHash.Add(ChildDataStructureForeignColumnId);
		constructedHash.Add(ChildDataStructureSourceColumnId);
		constructedHash.Add(FileContentColumn);

		return constructedHash.ToHashCode();
	}
}
