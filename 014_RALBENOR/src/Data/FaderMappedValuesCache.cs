/*
 * Process-wide singleton that memoizes the display strings for fader values. Both dictionaries are
 * static and concurrent. On a miss the value is formatted and stored. If two callers miss at once,
 * both format the value, but TryAdd keeps only the first string.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace RALBENOR.Data;

public sealed class FaderMappedValuesCache
{
    static readonly Lazy<FaderMappedValuesCache> __Instance = new(() => new FaderMappedValuesCache());
    static readonly ConcurrentDictionary<double, string> __percentDictionary = new();
    static readonly ConcurrentDictionary<double, string> __mappedDictionary = new();

    private FaderMappedValuesCache() { }

    public static FaderMappedValuesCache Instance => __Instance.Value;

    public string GetPercentValue(double value)
    {
        string strValue;
        // Percent keys are the raw value divided by 255, so 127.5 becomes 0.5 and formats as fifty
        // percent. The format follows the culture in effect when the key is first cached.
        var key = value / 255.0;
        if (!__percentDictionary.ContainsKey(key))
        {
            strValue = key.ToString("P0");
            __percentDictionary.TryAdd(key, strValue);
        }
        else
        {
            strValue = __percentDictionary[key];
        }
        return strValue;
    }

    public string GetMappedValue(double value)
    {
        string strValue;
        if (!__mappedDictionary.ContainsKey(value))
        {
            // Invariant culture keeps the decimal separator a dot whatever the user's locale.
            strValue = value.ToString(CultureInfo.InvariantCulture);
            __mappedDictionary.TryAdd(value, strValue);
        }
        else
        {
            strValue = __mappedDictionary[value];
        }
        return strValue;
    }
}
