/*
 * Contract for a named, recursive data section. Its rows are dictionaries of TypedDataColumn
 * values keyed by string, and further sections nest through Sections.
 */
using System.Collections.Generic;

namespace BraroLio.Shared.DataManipulation.Sections;

public interface ITypedDataSection
{
    public string Name { get; set; }

    public string SectionColumnName { get; set; }
    public List<Dictionary<string, TypedDataColumn>> Data { get; set; }
    public List<ITypedDataSection> Sections { get; set; }
}
