/*
 * Orders strings so that runs of digits compare by numeric value and other characters compare one
 * at a time, case-insensitively. For example, "Fixture 2" sorts before "Fixture 10".
 */
namespace RALBENOR.Data.Utils;

/// <summary>
/// Порівнювач рядків з природним сортуванням для правильного порядку фікстур при змінах.
/// </summary>
public sealed class NaturalStringComparer : IComparer<string>
{
    /// <summary>
    /// Глобальний екземпляр для використання.
    /// </summary>
    public static readonly NaturalStringComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y))
            return 0;
        // null sorts before any non-null string.
        if (x is null)
            return -1;
        if (y is null)
            return 1;

        var i = 0;
        var j = 0;

        while (i < x.Length && j < y.Length)
        {
            var cx = x[i];
            var cy = y[j];

            if (char.IsDigit(cx) && char.IsDigit(cy))
            {
                var numX = ExtractNumber(x, ref i);
                var numY = ExtractNumber(y, ref j);

                // Leading zeros are ignored, so "a01" and "a1" tie here and the length check
                // decides.
                var numCompare = numX.CompareTo(numY);
                if (numCompare != 0)
                    return numCompare;
            }
            else
            {
                var charCompare = char.ToUpperInvariant(cx).CompareTo(char.ToUpperInvariant(cy));
                if (charCompare != 0)
                    return charCompare;
                i++;
                j++;
            }
        }

        // Reached when one string runs out with all compared parts equal; the shorter sorts first,
        // so "ab" comes before "abc".
        return x.Length.CompareTo(y.Length);
    }

    private static long ExtractNumber(string s, ref int index)
    {
        var start = index;
        while (index < s.Length && char.IsDigit(s[index]))
            index++;

        // A digit run too large for long parses as 0.
        return long.TryParse(s.AsSpan(start, index - start), out var value) ? value : 0;
    }
}
