/*
 * A data structure's id, name, system key and columns; Columns starts as an empty list rather than
 * null.
 */
using System.Collections.Generic;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.DTOs;

public class DataStructureDTO
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string SystemKey { get; set; }
    public List<Column> Columns { get; set; } = new();
}
