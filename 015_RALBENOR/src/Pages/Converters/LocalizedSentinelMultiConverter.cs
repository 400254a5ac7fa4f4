/*
 * Replaces a bound value with another text when it equals a sentinel string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace RALBENOR.Pages.Converters;

public sealed class LocalizedSentinelMultiConverter : IMultiValueConverter
{
	public static readonly LocalizedSentinelMultiConverter Instance = new();

	public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
	{
		// The source is compared by its ToString text, so an int 0 matches sentinel "0"; fewer
		// than three inputs, a non-string sentinel or replacement, or a null source leaves the
		// source text unchanged.
		string? rawSource = values.Count > 0 ? values[0]?.ToString() : null;

		// values = [source, sentinel, replacement] — substitute once source equals sentinel.
		if(values.Count > 2
		   && rawSource is not null
		   && rawSource == values[1] as string)
		{
			if(values[2] is string primary)
			{
				return primary;
			}
		}

		return rawSource;
	}
}
