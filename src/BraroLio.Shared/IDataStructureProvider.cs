/*
 * Contract that supplies an enumerable of data structures.
 */
using BraroLio.Shared.Database.Models;
using System.Collections.Generic;

namespace BraroLio.Shared;

public interface IDataStructureProvider
{
    IEnumerable<DataStructure> GetDataStructures();
}
