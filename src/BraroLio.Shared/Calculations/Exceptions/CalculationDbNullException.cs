/*
 * Raised when a calculation meets a database-null column value; the message overload appends extra
 * detail.
 */
namespace BraroLio.Shared.Calculations.Exceptions;

public class CalculationDbNullException : Exception
{
    public CalculationDbNullException() : base("Column value is of type DbNull in calculation")
    {
    }

    public CalculationDbNullException(string message) : base($"Column value is of type DbNull in calculation: {message}")
    {
    }
}
