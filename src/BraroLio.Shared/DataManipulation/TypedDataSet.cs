/*
 * A data set stored as lists of typed sections grouped under string keys.
 */
using System.Collections.Generic;

using BraroLio.Shared.DataManipulation.Sections;

namespace BraroLio.Shared.DataManipulation;

public class TypedDataSet
{
    public Dictionary<string, List<ITypedDataSection>> Sections { get; set; }
}
