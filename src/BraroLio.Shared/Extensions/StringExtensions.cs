using Newtonsoft.Json;

namespace BraroLio.Shared.Extensions;

public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string value)
    {
        return string.IsNullOrEmpty(value);
    }

    public static bool IsNullOrEmpty<T>(this IEnumerable<T> values)
    {
        return values == null || !values.Any();
    }

    /// <summary>
    /// The exception's type, message and inner exceptions as JSON, with the stack traces when
    /// asked. Never throws, since log sinks call it.
    /// </summary>
    public static string ToJson(this Exception exception, bool includeStackTrace = false)
    {
        try
        {
            return JsonConvert.SerializeObject(Describe(exception, includeStackTrace));
        }
        catch (Exception)
        {
            return exception?.Message;
        }
    }

    private static object Describe(Exception exception, bool includeStackTrace)
    {
        if (exception == null)
            return null;

        return new
        {
            Type = exception.GetType().FullName,
            exception.Message,
            StackTrace = includeStackTrace ? exception.StackTrace : null,
            InnerException = Describe(exception.InnerException, includeStackTrace)
        };
    }
}
