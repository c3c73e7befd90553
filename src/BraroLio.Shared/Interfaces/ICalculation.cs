/*
 * Contract for a calculation: its expression string, result type, default value, and whether it is
 * global.
 */
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Interfaces;

public interface ICalculation
{
    int Id { get; }
    string Key { get; }
    string Name { get; set; }
    string CalculationString { get; set; }
    DataType Type { get; set; }
    string DefaultValue { get; set; }
    bool Global { get; }
}
