namespace BraroLio.Shared.Models;

/// <summary>
/// Asks for the file held in one column of the row with the given primary key.
/// </summary>
public class FileColumnMapping
{
    public string Column { get; set; }
    public object PrimaryKey { get; set; }
}
