/*
 * Generates cell values for the mock connector's "{RANDOM}" and "{COUNTER}" expressions, by column
 * type. RandomFunction draws inside a default or parameter-given window, and when the previous
 * value of the cell is passed in, it moves at most a range away from that value within the window.
 * CounterFunction steps the previous value by a fixed step and wraps back to the minimum at the
 * limit, starting from the minimum when there is no previous value. Text, Json and unknown types
 * yield null from both.
 */
using BraroLio.Shared.Database.Models;

namespace BraroLio.Connectors.Mock;

public static class MockFunctions
{
    public const string Random = "RANDOM";
    public const string Counter = "COUNTER";

    /// <summary>
    /// Matches the signature of the framework TryParse methods, so int.TryParse, TimeSpan.TryParse
    /// and DateTime.TryParse can be passed directly.
    /// </summary>
    private delegate bool TryParser<T>(string text, out T value);

    // A parameter that does not parse keeps the default it would have replaced.
    private static T ParseOrKeep<T>(string parameter, T defaultValue, TryParser<T> tryParse) =>
        tryParse(parameter, out var value) ? value : defaultValue;

    public static object? RandomFunction(DataType dataType, ICollection<string>? functionParameters = null,
        object? oldValue = null)
    {
        // A fresh Random is created on every call.
        var random = new Random();

        switch (dataType)
        {
            case DataType.Boolean:
                // ignore function parameters and old value, just return the random value
                return random.Next(0, 2) == 1;
            
            // With one parameter it is the maximum; with two, the minimum and maximum; with three,
            // the minimum, maximum and the largest step from the old value; other counts keep 0,
            // 100 and 100.
            case DataType.Number:
                var decimalMinDefault = 0;
                var decimalMaxDefault = 100;
                // The range is taken from the defaults before parameters are read, so RANDOM(x)
                // and RANDOM(x,y) still use a step range of 100.
                var decimalRange = decimalMaxDefault - decimalMinDefault;

                // only one parameter: 0, x => RANDOM(x)
                if (functionParameters is { Count: 1 })
                {
                    decimalMaxDefault = ParseOrKeep(functionParameters.ElementAt(0), decimalMaxDefault, int.TryParse);
                }

                // RANDOM(x,y) => min 
                if (functionParameters is { Count: 2 })
                {
                    decimalMinDefault = ParseOrKeep(functionParameters.ElementAt(0), decimalMinDefault, int.TryParse);
                    decimalMaxDefault = ParseOrKeep(functionParameters.ElementAt(1), decimalMaxDefault, int.TryParse);
                }

                // RANDOM(a,b,c) => min, max, range
                if (functionParameters is { Count: 3 })
                {
                    decimalMinDefault = ParseOrKeep(functionParameters.ElementAt(0), decimalMinDefault, int.TryParse);
                    decimalMaxDefault = ParseOrKeep(functionParameters.ElementAt(1), decimalMaxDefault, int.TryParse);
                    decimalRange = ParseOrKeep(functionParameters.ElementAt(2), decimalRange, int.TryParse);
                }
                // Random.Next excludes its upper bound, so this makes the maximum inclusive.
                decimalMaxDefault++;
                //RANDOM as a random walk because oldValue is present
                if (oldValue is double oldDouble)
                {
                    // Example with defaults and old value 50: Next(max(0, -50), min(101, 151)) is
                    // Next(0, 101), so the whole 0..100 window; with RANDOM(0,100,5) it is
                    // Next(45, 56), a value from 45 to 55.
                    return random.Next(
                        Math.Max(decimalMinDefault, Convert.ToInt32(oldDouble) - decimalRange),
                        Math.Min(decimalMaxDefault, Convert.ToInt32(oldDouble) + decimalRange + 1)
                    );
                }

                //if no Old Value, return a random Integer
                return random.Next(decimalMinDefault, decimalMaxDefault);
            
            // Defaults span 0 to 24 hours, with a range of the whole span; parameters follow the
            // same one, two or three rule as numbers, parsed as timespans.
            case DataType.Time:
                var timespanMinDefault = TimeSpan.FromHours(0);
                var timespanMaxDefault = TimeSpan.FromHours(24);
                var timespanRange = timespanMaxDefault - timespanMinDefault;
                
                if (functionParameters is { Count: 1 })
                {
                    timespanMaxDefault = ParseOrKeep(functionParameters.ElementAt(0), timespanMaxDefault, TimeSpan.TryParse);
                }

                if (functionParameters is { Count: 2})
                {
                    timespanMinDefault = ParseOrKeep(functionParameters.ElementAt(0), timespanMinDefault, TimeSpan.TryParse);
                    timespanMaxDefault = ParseOrKeep(functionParameters.ElementAt(1), timespanMaxDefault, TimeSpan.TryParse);
                }

                if (functionParameters is { Count: 3 }) 
                {
                    timespanMinDefault = ParseOrKeep(functionParameters.ElementAt(0), timespanMinDefault, TimeSpan.TryParse);
                    timespanMaxDefault = ParseOrKeep(functionParameters.ElementAt(1), timespanMaxDefault, TimeSpan.TryParse);
                    timespanRange = ParseOrKeep(functionParameters.ElementAt(2), timespanRange, TimeSpan.TryParse);
                }
                
                //RANDOM as a random walk because oldValue is present
                if(oldValue is TimeSpan oldTs)
                {
                    // The walk works in whole seconds; the upper bound is exclusive here and not
                    // widened as for numbers.
                    return TimeSpan.FromSeconds(random.Next(
                        (int)Math.Max(timespanMinDefault.TotalSeconds, oldTs.TotalSeconds - timespanRange.TotalSeconds),
                        (int)Math.Min(timespanMaxDefault.TotalSeconds, oldTs.TotalSeconds + timespanRange.TotalSeconds)
                    ));
                }
                //if no Old Value, return a random Timespan
                return TimeSpan.FromSeconds(random.NextDouble(timespanMinDefault.TotalSeconds, timespanMaxDefault.TotalSeconds));

            // By default the window is the last seven days up to now, and the range is those seven
            // days.
            case DataType.DateTime:
                var dateTimeMinDefault = DateTime.UtcNow.Subtract(TimeSpan.FromDays(7));
                var dateTimeMaxDefault = DateTime.UtcNow;
                var dateTimeRange = dateTimeMaxDefault - dateTimeMinDefault;
                
                if (functionParameters is { Count: 1 })
                {
                    dateTimeMaxDefault = ParseOrKeep(functionParameters.ElementAt(0), dateTimeMaxDefault, DateTime.TryParse);
                }

                if (functionParameters is { Count: 2 })
                {
                    dateTimeMinDefault = ParseOrKeep(functionParameters.ElementAt(0), dateTimeMinDefault, DateTime.TryParse);
                    dateTimeMaxDefault = ParseOrKeep(functionParameters.ElementAt(1), dateTimeMaxDefault, DateTime.TryParse);
                }

                if (functionParameters is { Count: 3 }) 
                {
                    dateTimeMinDefault = ParseOrKeep(functionParameters.ElementAt(0), dateTimeMinDefault, DateTime.TryParse);
                    dateTimeMaxDefault = ParseOrKeep(functionParameters.ElementAt(1), dateTimeMaxDefault, DateTime.TryParse);
                    // The third parameter is a timespan, the largest move from the old value.
                    dateTimeRange = ParseOrKeep(functionParameters.ElementAt(2), dateTimeRange, TimeSpan.TryParse);
                }
                
                //RANDOM as a random walk because oldValue is present
                if(oldValue is DateTime oldDt)
                {
                    // Works in ticks and marks the result as UTC, whatever kind the parsed
                    // parameters had.
                    return new DateTime(random.NextInt64(
                        Math.Max(dateTimeMinDefault.Ticks, oldDt.Ticks - dateTimeRange.Ticks),
                        Math.Min(dateTimeMaxDefault.Ticks, oldDt.Ticks + dateTimeRange.Ticks)
                    ), DateTimeKind.Utc);
                }
                //if no Old Value, return a random DateTime
                return new DateTime(random.NextInt64(dateTimeMinDefault.Ticks, dateTimeMaxDefault.Ticks), DateTimeKind.Utc);
            
            //ignore
            case DataType.Text:
            case DataType.Json:
            default:
                return null;
        }
    }

    /// <summary>
    /// Only exactly three parameters (min, max, step) are read; any other count keeps the defaults.
    /// </summary>
    public static object? CounterFunction(DataType dataType, ICollection<string>? functionParameters = null,
        object? oldValue = null)
    {
        switch (dataType)
        {
            // toggle each time; default start = false
            case DataType.Boolean:
                if (oldValue is bool oldBool)
                {
                    return !oldBool;
                } 
                return false;
            
            // parameters: min, max, step; default: 0, 100, 1
            case DataType.Number:

                var decimalMinDefault = 0;
                var decimalMaxDefault = 100;
                var decimalStepDefault = 1;

                if (functionParameters is { Count: 3 })
                {
                    // Unlike ParseOrKeep, a failed parse here sets the value to its type's default
                    // (0, TimeSpan.Zero, DateTime.MinValue) instead of keeping the listed default.
                    int.TryParse(functionParameters.ElementAt(0), out decimalMinDefault);
                    int.TryParse(functionParameters.ElementAt(1), out decimalMaxDefault);
                    int.TryParse(functionParameters.ElementAt(2), out decimalStepDefault);
                }

                //available old value
                if (oldValue is double oldDouble)
                {
                    // Example with defaults: old 99 gives 100, old 100 gives 101, which is above
                    // 100, so it wraps to 0.
                    var oldValueInt = Convert.ToInt32(oldDouble);
                    //add or subtract if in range
                    if (decimalMinDefault < decimalMaxDefault)
                    {
                        oldValueInt += decimalStepDefault;
                        if (oldValueInt > decimalMaxDefault) oldValueInt = decimalMinDefault;
                    }
                    else
                    {
                        oldValueInt -= decimalStepDefault;
                        if (oldValueInt < decimalMaxDefault) oldValueInt = decimalMinDefault;
                    }

                    // The number is returned as int while parsed cells hold double.
                    return oldValueInt;
                }

                //if no old values, return min value
                return decimalMinDefault;

            case DataType.Time:
                var minTsDefault = TimeSpan.FromHours(0);
                var maxTsDefault = TimeSpan.FromHours(24);
                var stepTsDefault = TimeSpan.FromMinutes(1);

                if (functionParameters is { Count: 3 })
                {
                    TimeSpan.TryParse(functionParameters.ElementAt(0), out minTsDefault);
                    TimeSpan.TryParse(functionParameters.ElementAt(1), out maxTsDefault);
                    TimeSpan.TryParse(functionParameters.ElementAt(2), out stepTsDefault);
                }

                if (oldValue is TimeSpan oldTs)
                {
                    // Steps the old value by one minute by default over 0 to 24 hours, with the
                    // same wrap rules as numbers.
                    var intervalTsTotal = oldTs;
                    //add or subtract if in range
                    if (minTsDefault < maxTsDefault)
                    {
                        intervalTsTotal += stepTsDefault;
                        if (intervalTsTotal > maxTsDefault) intervalTsTotal = minTsDefault;
                    }
                    else
                    {
                        intervalTsTotal -= stepTsDefault;
                        if (intervalTsTotal < maxTsDefault) intervalTsTotal = minTsDefault;
                    }

                    return intervalTsTotal;
                }

                //if no old values, return min value TimeSpan
                return minTsDefault;

            case DataType.DateTime:
                // Defaults run from now to seven days ahead in one-day steps, so with no old value
                // the first result is the current UTC time.
                var minDateDefault = DateTime.UtcNow;
                var maxDateDefault = DateTime.UtcNow + TimeSpan.FromDays(7);
                var stepDateDefault = TimeSpan.FromDays(1);

                //parse min, max, step
                if (functionParameters is { Count: 3 })
                {
                    DateTime.TryParse(functionParameters.ElementAt(0), out minDateDefault);
                    DateTime.TryParse(functionParameters.ElementAt(1), out maxDateDefault);
                    TimeSpan.TryParse(functionParameters.ElementAt(2), out stepDateDefault);
                }

                //available old value
                if (oldValue is DateTime oldDt)
                {
                    var intervalDtTotal = oldDt;
                    //add or subtract if in range
                    if (minDateDefault < maxDateDefault)
                    {
                        // A value stepping past max wraps to min, which for the defaults is the
                        // time of this call, not of the first call.
                        intervalDtTotal += stepDateDefault;
                        if (intervalDtTotal > maxDateDefault) intervalDtTotal = minDateDefault;
                    }
                    else
                    {
                        intervalDtTotal -= stepDateDefault;
                        if (intervalDtTotal < maxDateDefault) intervalDtTotal = minDateDefault;
                    }
                    return intervalDtTotal;
                }
                
                //if no old values, return min value DateTime
                return minDateDefault;
            
            //ignore
            case DataType.Text:
            case DataType.Json:
            default:
                return null;
        }
    }
}
