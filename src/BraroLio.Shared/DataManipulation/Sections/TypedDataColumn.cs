namespace BraroLio.Shared.DataManipulation.Sections;

/// <summary>
/// A single cell of a section row.
/// </summary>
public class TypedDataColumn
{
    public object Value { get; set; }
}
