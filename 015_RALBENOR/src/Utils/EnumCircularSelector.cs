/*
 * Returns a rotated copy of the elements array that begins at the element whose enum equals
 * startedValue, or at the element after it, wrapping to the front, when finishedValue differs and
 * startedValue is not -1.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Models;
using System;

namespace RALBENOR.Utils
{
	public sealed class EnumCircularSelector
	{
		public EnumContainer<T>[] GetArray<T>(int startedValue, int finishedValue, EnumContainer<T>[] elements) where T : Enum
		{
			EnumContainer<T>[] array;
			int startIndex;
			int nextIndex;
			Guard.IsNotNull(elements);
			T startedEnum = GetEnumFromInt<T>(startedValue);
			startIndex = Array.FindIndex(elements, (EnumContainer<T> x) => x.EnumValue.Equals(startedEnum));
			// For example, with elements [A, B, C], startedValue B and a different finishedValue,
			// startIndex moves from 1 to 2 and the result is [C, A, B]. An unmatched value other
			// than -1 becomes index 0, which yields an unrotated copy.
			if (finishedValue != startedValue && startedValue != -1)
			{
				nextIndex = startIndex + 1;
				if (nextIndex == elements.Length)
				{
					nextIndex = 0;
				}
				startIndex = nextIndex;
			}
			if (startIndex != -1)
			{
				array = new EnumContainer<T>[elements.Length];
				Array.Copy(elements, startIndex, array, 0, elements.Length - startIndex);
				Array.Copy(elements, 0, array, elements.Length - startIndex, startIndex);
			}
			else
			{
				// Only reached when startedValue is -1 and no element matches it; the caller then
				// gets its own array back rather than a copy.
				array = elements;
			}
			return array;
		}

		public T GetEnumFromInt<T>(int value) where T : Enum
		{
			return (T)Enum.ToObject(typeof(T), value);
		}
	}
}
