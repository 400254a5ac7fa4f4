using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace RALBENOR.Pages.Converters;

/// <summary>
/// Multi-value converter that returns <c>true</c> when every provided input
/// equals the first one (or both are null).
/// </summary>
public sealed class ObjectsEqualMultiConverter : IMultiValueConverter
{
	public static readonly ObjectsEqualMultiConverter Instance = new();

	public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
	{
		// With fewer than two inputs there is nothing to compare, so the result is false.
		if(values is null || values.Count < 2)
		{
			return false;
		}

		object? reference = values[0];
		for(int i = 1; i < values.Count; i++)
		{
			object? candidate = values[i];
			if(reference is null && candidate is null)
			{
				continue;
			}

			if(reference is null || candidate is null)
			{
				return false;
			}

			// The first value's Equals decides. For example, a boxed 1 and a boxed 1L are not
			// equal, so the result is false.
			if(!ReferenceEquals(reference, candidate) && !reference.Equals(candidate))
			{
				return false;
			}
		}

		return true;
	}
}
