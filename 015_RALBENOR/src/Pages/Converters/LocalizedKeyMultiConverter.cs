using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace RALBENOR.Pages.Converters;

public sealed class LocalizedKeyMultiConverter : IMultiValueConverter
{
	public static readonly LocalizedKeyMultiConverter Instance = new();

	public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
	{
		// values[0] = translation map; values[1] = dictionary key.
		string? rawKey = values.Count > 1 ? values[1]?.ToString() : null;
		// A null or empty raw key is returned unchanged, without a lookup.
		if(string.IsNullOrEmpty(rawKey))
		{
			return rawKey;
		}

		// The lookup key is the parameter prefix followed by the letters and digits of the raw key.
		string key = (parameter as string ?? string.Empty)
			+ new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(rawKey, char.IsLetterOrDigit)));

		// If the first value is not a string-to-string dictionary, the raw key is returned.
		if(values.Count > 0 && values[0] is IReadOnlyDictionary<string, string> map
		   && map.TryGetValue(key, out string? value))
		{
			return value;
		}

		// Fall back to the raw key when no translation is found.
		return rawKey;
	}
}
