/*
 * Holds one named section of typed rows, each row a dictionary of string keys to cells, plus
 * nested child sections.
 */
using System.Collections.Generic;

namespace BraroLio.Shared.DataManipulation.Sections;

public class TypedDataSection : ITypedDataSection
{
    public string Name { get; set; }

    public string SectionColumnName { get; set; }
    public List<Dictionary<string, TypedDataColumn>> Data { get; set; } = [];
    public List<ITypedDataSection> Sections { get; set; } = [];
}
