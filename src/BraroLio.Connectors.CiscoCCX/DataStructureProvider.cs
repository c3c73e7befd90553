/*
 * Describes two fixed table layouts, a per-queue table and an overall ICD table, and hands them
 * out through GetDataStructures, the only public member; no data is read here. Each provider
 * instance wraps the static column lists in its own two DataStructure objects when it is
 * constructed. Every column is a SystemColumn whose OriginalName is the key its value comes from
 * and whose Type marks it as text, number, date-time or time. The two lists share most
 * OriginalNames, and wherever a Name appears in both tables it is filled from the same source key.
 */
using BraroLio.Shared;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Connectors.CiscoCCX;

/// <summary>
/// Describes the two table layouts this plugin exposes. Each OriginalName is the source column that
/// the displayed Name is read from.
/// </summary>
public class DataStructureProvider : IDataStructureProvider
{
	/// <summary>
	/// This instance initializer reads static lists declared further down. That works because
	/// static fields are initialized before any instance is built, so the field order can change
	/// without breaking it.
	/// </summary>
	private readonly DataStructure queueDataStructure = new()
    {
        Name = "Cisco CCX - Queue",
        SystemKey = "CiscoCCX.Queue",
        Columns = _queueColumns
	};

	/// <summary>
	/// The overall structure. Name and SystemKey are the labels that tell it apart from the queue
	/// structure, since neither structure sets an Id here. Its Columns come from _icdColumns, not
	/// _queueColumns, so swapping the two references would give each table the other's key column.
	/// </summary>
	private readonly DataStructure icdDataStructure = new()
    {
        Name = "Cisco CCX - ICD",
        SystemKey = "CiscoCCX.ICD",
        Columns = _icdColumns
	};

	/// <summary>
	/// These lists are static, so every provider instance shares the same Column objects. A change
	/// to one column shows up in all instances.
	/// </summary>
	private static readonly List<Column> _queueColumns =
	[
		new Column() { Name = "Name", SystemColumn = true, OriginalName = "csqname", Type = DataType.Text,
			PrimaryKey = true, NameKey = true},
		new Column() { Name = "Agents logged in", SystemColumn = true, OriginalName = "loggedinagents", Type = DataType.Number },
		new Column() { Name = "Agents available", SystemColumn = true, OriginalName = "availableagents", Type = DataType.Number },
		new Column() { Name = "Agents unavailable", SystemColumn = true, OriginalName = "unavailableagents", Type = DataType.Number },
		new Column() { Name = "Total calls", SystemColumn = true, OriginalName = "totalcalls", Type = DataType.Number },
		new Column() { Name = "Calls handled", SystemColumn = true, OriginalName = "callshandled", Type = DataType.Number },
		new Column() { Name = "Calls abandoned", SystemColumn = true, OriginalName = "callsabandoned", Type = DataType.Number },
		new Column() { Name = "Calls dequeued", SystemColumn = true, OriginalName = "callsdequeued", Type = DataType.Number },
		new Column() { Name = "Last updated at", SystemColumn = true, OriginalName = "enddatetime", Type = DataType.DateTime },
		new Column() { Name = "Calls waiting", SystemColumn = true, OriginalName = "callswaiting", Type = DataType.Number },
		new Column() { Name = "Agents working", SystemColumn = true, OriginalName = "workingagents", Type = DataType.Number },
		new Column() { Name = "Agents talking", SystemColumn = true, OriginalName = "talkingagents", Type = DataType.Number },
		new Column() { Name = "Agents reserved", SystemColumn = true, OriginalName = "reservedagents", Type = DataType.Number },
		new Column() { Name = "Start date time", SystemColumn = true, OriginalName = "startdatetime", Type = DataType.DateTime },
		new Column() { Name = "Average talk duration", SystemColumn = true, OriginalName = "convavgtalkduration", Type = DataType.Time },
		new Column() { Name = "Average wait duration", SystemColumn = true, OriginalName = "convavgwaitduration", Type = DataType.Time },
		new Column() { Name = "Longest talk duration", SystemColumn = true, OriginalName = "convlongesttalkduration", Type = DataType.Time },
		new Column() { Name = "Longest wait duration", SystemColumn = true, OriginalName = "convlongestwaitduration", Type = DataType.Time },
		new Column() { Name = "Oldest contact", SystemColumn = true, OriginalName = "convoldestcontact", Type = DataType.Time },
	];

    /// <summary>
    /// Holds 19 columns, as _queueColumns does, but not the same ones. It adds Amount of queues
    /// from totalcsqs, drops Calls dequeued, keys rows on type instead of csqname, and lists Calls
    /// waiting before Last updated at. Every other column has the same Name, OriginalName and Type
    /// as its queue counterpart. These are separate Column objects from the queue list, so editing
    /// a column here leaves the queue table's column of the same name unchanged.
    /// </summary>
    private static readonly List<Column> _icdColumns =
    [
        new Column()
        {
            // The overall table uses its type column as key and name, so each type value
            // identifies one summary row.
            Name = "Type",
            SystemColumn = true,
            OriginalName = "type",
            Type = DataType.Text,
            PrimaryKey = true,
            NameKey = true
        },
        new Column() { Name = "Amount of queues", SystemColumn = true, OriginalName = "totalcsqs", Type = DataType.Number },
        new Column()
            { Name = "Agents logged in", SystemColumn = true, OriginalName = "loggedinagents", Type = DataType.Number },
        new Column()
            { Name = "Agents available", SystemColumn = true, OriginalName = "availableagents", Type = DataType.Number },
        new Column()
        {
            Name = "Agents unavailable", SystemColumn = true, OriginalName = "unavailableagents", Type = DataType.Number
        },
        new Column() { Name = "Total calls", SystemColumn = true, OriginalName = "totalcalls", Type = DataType.Number },
        new Column()
            { Name = "Calls handled", SystemColumn = true, OriginalName = "callshandled", Type = DataType.Number },
        new Column()
            { Name = "Calls abandoned", SystemColumn = true, OriginalName = "callsabandoned", Type = DataType.Number },
        new Column() { Name = "Calls waiting", SystemColumn = true, OriginalName = "callswaiting", Type = DataType.Number },
        new Column()
            { Name = "Last updated at", SystemColumn = true, OriginalName = "enddatetime", Type = DataType.DateTime },
        new Column()
            { Name = "Agents working", SystemColumn = true, OriginalName = "workingagents", Type = DataType.Number },
        new Column()
            { Name = "Agents talking", SystemColumn = true, OriginalName = "talkingagents", Type = DataType.Number },
        new Column()
            { Name = "Agents reserved", SystemColumn = true, OriginalName = "reservedagents", Type = DataType.Number },
        new Column()
            { Name = "Start date time", SystemColumn = true, OriginalName = "startdatetime", Type = DataType.DateTime },
        new Column()
        {
            Name = "Average talk duration", SystemColumn = true, OriginalName = "convavgtalkduration",
            Type = DataType.Time
        },
        new Column()
        {
            Name = "Average wait duration", SystemColumn = true, OriginalName = "convavgwaitduration",
            Type = DataType.Time
        },
        new Column()
        {
            Name = "Longest talk duration", SystemColumn = true, OriginalName = "convlongesttalkduration",
            Type = DataType.Time
        },
        new Column()
        {
            Name = "Longest wait duration", SystemColumn = true, OriginalName = "convlongestwaitduration",
            Type = DataType.Time
        },
        new Column()
            { Name = "Oldest contact", SystemColumn = true, OriginalName = "convoldestcontact", Type = DataType.Time },
    ];

	/// <summary>
	/// Returns the queue layout first and the overall layout second, as the same instances on every
	/// call.
	/// </summary>
	public IEnumerable<DataStructure> GetDataStructures()
    {
		// A new collection is built on each call around the two fields. Because those fields are
		// created per provider instance, two providers return distinct DataStructure objects,
		// though both are built from the same static column lists.
		return [queueDataStructure, icdDataStructure];
	}
}
