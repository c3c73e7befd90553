/*
 * Kinds of data editor column: text, calculation, mapping or business hours.
 */
namespace BraroLio.Shared.DataManipulation.DataEditing
{
    public enum DataEditorColumnType
    {
        Text,
        Calculation,
        Mapping,
        BusinessHours
    }
}
