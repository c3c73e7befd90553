/*
 * Raised for a double that isn't normal; the message overload appends detail after a colon.
 */
namespace BraroLio.Shared.Calculations.Exceptions;

public class InvalidDoubleException : Exception
{
    public InvalidDoubleException() : base("Double value is not normal")
    {
    }

    public InvalidDoubleException(string message) : base($"Double value is not normal: {message}")
    {
    }
}
