using CommunityToolkit.Diagnostics;
using System.Text;

namespace RALBENOR.Utils.Extensions;

/// <summary>
/// Small helpers for working with Strings.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Returns a string with the characters in reverse order.
    /// </summary>
    /// <param name="str"></param>
    public static string Reverse(this string str)
    {
        // Null and strings of length 0 or 1 come back as they are.
        string result = str;

        if (str != null && str.Length > 1)
        {
            StringBuilder sb = new();
            for (int i = str.Length - 1; 0 <= i; i--)
            {
                sb.Append(str[i]);
            }

            result = sb.ToString();
        }

        return result;
    }

    /// <summary>
    /// Returns a substring of a string.
    /// This version always returns the entire string after left
    /// </summary>
    /// <param name="str"></param>
    /// <param name="left">the string to the left of the desired substring</param>
    /// <param name="startIndex">optional start index. 0 is default</param>
    /// <param name="comparsion">optional comparsion type. Default StringComparison.Ordinal</param>
    /// <returns></returns>
    public static string Substring(this string str, string left, int startIndex, StringComparison comparsion = StringComparison.Ordinal)
    {
        Guard.IsNotNull(left, nameof(left));
        Guard.HasSizeGreaterThan(left, 0, nameof(left));
        Guard.IsGreaterThanOrEqualTo(startIndex, 0, nameof(startIndex));
        // startIndex must lie inside str, so an empty str fails here and the IsNullOrEmpty check
        // below is never what catches it.
        Guard.IsLessThan(startIndex, str.Length, nameof(startIndex));

        int l = str.IndexOf(left, startIndex, comparsion);
        if (l == -1 || string.IsNullOrEmpty(str)) return string.Empty;

        // Example: in "key=val" with left "=", l is 3, start is 4 and the result is "val".
        int start = l + left.Length;
        // This is a length, not an end index: the number of characters from start to the end of
        // str.
        int end = str.Length - start;

        return str.Substring(start, end);
    }

    /// <summary>
    /// Returns a substring of a string after left.
    /// This version always returns the entire string after left
    ///</summary>
    ///<param name="str"></param>
    /// <param name="left">the string to the left of the desired substring</param>
    /// <param name="comparsion">optional comparsion type. Default StringComparison.Ordinal</param>
    public static string Substring(this string str, string left, StringComparison comparsion = StringComparison.Ordinal)
    {
        // Throws on an empty str, because index 0 is not less than length 0.
        return str.Substring(left, 0, comparsion);
    }

    /// <summary>
    /// Returns a substring of a string.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="left">the string to the left of the desired substring</param>
    /// <param name="right">the string to the right of the desired substring</param>
    /// <param name="startIndex">optional start index. 0 is default</param>
    /// <param name="comparsion">optional comparsion type. Default StringComparison.Ordinal</param>
    public static string Substring(this string str, string left, string right, int startIndex, StringComparison comparsion = StringComparison.Ordinal)
    {
        Guard.IsNotNullOrEmpty(left, nameof(left));
        Guard.IsNotNullOrEmpty(right, nameof(right));
        Guard.IsGreaterThanOrEqualTo(startIndex, 0, nameof(startIndex));
        Guard.IsLessThan(startIndex, str.Length, nameof(startIndex));

        int l = str.IndexOf(left, startIndex, comparsion);
        if (l == -1 || string.IsNullOrEmpty(str)) return string.Empty;

        int start = l + left.Length;
        // right is searched only after left, so a right that overlaps left is not matched.
        int r = str.IndexOf(right, start, comparsion);
        if (r == -1) return string.Empty;

        // Example: in "[ab]" with "[" and "]", start is 1, r is 3 and the length is 2, giving
        // "ab".
        int end = r - start;

        return str.Substring(start, end);
    }

    /// <summary>
    /// Returns a substring of a string.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="left">the string to the left of the desired substring</param>
    /// <param name="right">the string to the right of the desired substring</param>
    /// <param name="comparsion">optional comparsion type. Default StringComparison.Ordinal</param>
    public static string Substring(this string str, string left, string right, StringComparison comparsion = StringComparison.Ordinal)
    {
        return str.Substring(left, right, 0, comparsion);
    }

    /// <summary>
    /// Returns a substring of a string, starting at the end.
    /// This version always returns the entire string after left.
    /// Useful if you either know nothing is after the left or don't care what it is.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="left">the string to the left of the desired substring</param>
    /// <param name="startIndex">optional start index. 0 is default</param>
    /// <param name="comparsion">optional comparsion type. Default StringComparison.Ordinal</param>
    public static string LastSubstring(this string str, string left, int startIndex, StringComparison comparsion = StringComparison.Ordinal)
    {
        Guard.IsNotNullOrEmpty(left, nameof(left));
        Guard.IsGreaterThanOrEqualTo(startIndex, 0, nameof(startIndex));
        Guard.IsLessThan(startIndex, str.Length, nameof(startIndex));

        string result;
        // LastIndexOf searches backward from startIndex, so only a left that begins at or before
        // startIndex is found.
        int l = str.LastIndexOf(left, startIndex, comparsion);
        if (l == -1 || string.IsNullOrEmpty(str))
        {
            result = string.Empty;
        }
        else
        {
            int start = l + left.Length;
            int end = str.Length - start;
            result = str.Substring(start, end);
        }

        return result;
    }

    /// <summary>
    /// Returns a substring of a string after left, starting at the end.
    /// This version always returns the entire string after left
    ///</summary>
    ///<param name="str"></param>
    /// <param name="left">the string to the left of the desired substring</param>
    /// <param name="comparsion">optional comparsion type. Default StringComparison.Ordinal</param>
    public static string LastSubstring(this string str, string left, StringComparison comparsion = StringComparison.Ordinal)
    {
        // An empty str returns empty instead of failing the index guard; the search starts from
        // the last character.
        return string.IsNullOrEmpty(str)
            ? string.Empty
            : str.LastSubstring(left, str.Length - 1, comparsion);
    }

    /// <summary>
    /// Returns a substring of a string, starting at the end.
    /// This version will recurse until it finds left and right or the startIndex is 0
    /// </summary>
    /// <param name="str"></param>
    /// <param name="left">the string to the left of the desired substring</param>
    /// <param name="right">the string to the right of the desired substring</param>
    /// <param name="startIndex">optional start index. 0 is default</param>
    /// <param name="comparsion">optional comparsion type. Default StringComparison.Ordinal</param>
    public static string LastSubstring(this string str, string left, string right, int startIndex, StringComparison comparsion = StringComparison.Ordinal)
    {
        Guard.IsNotNullOrEmpty(left, nameof(left));
        Guard.IsNotNullOrEmpty(right, nameof(right));
        Guard.IsGreaterThanOrEqualTo(startIndex, 0, nameof(startIndex));
        Guard.IsLessThan(startIndex, str.Length, nameof(startIndex));

        string result;
        int l = str.LastIndexOf(left, startIndex, comparsion);
        if (l == -1 || string.IsNullOrEmpty(str))
        {
            result = string.Empty;
        }
        else
        {
            int start = l + left.Length;
            int r = str.IndexOf(right, start, comparsion);
            if (r == -1)
            {
                // When no right follows this left, the search retries with the previous left
                // before it. It ends with empty once a left at index 0 still has no right after
                // it.
                result = l == 0
                    ? string.Empty
                    : str.LastSubstring(left, right, l - 1, comparsion);
            }
            else
            {
                int end = r - start;
                result = str.Substring(start, end);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns a substring of a string.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="left">the string to the left of the desired substring</param>
    /// <param name="right">the string to the right of the desired substring</param>
    /// <param name="comparsion">optional comparsion type. Default StringComparison.Ordinal</param>
    public static string LastSubstring(this string str, string left, string right, StringComparison comparsion = StringComparison.Ordinal)
    {
        // An empty str returns empty here; other inputs search backward from the last character.
        return string.IsNullOrEmpty(str)
            ? string.Empty
            : str.LastSubstring(left, right, str.Length - 1, comparsion);
    }

    /// <summary>
    /// Returns an list of substrings after each instance of left and before right.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="left">the string to the left of the desired substring</param>
    /// <param name="right">the string to the right of the desired substring</param>
    /// <param name="startIndex">optional start index. 0 is default</param>
    /// <param name="comparsion">optional comparsion type. Default StringComparison.Ordinal</param>
    public static string[] Substrings(this string str, string left, string right, int startIndex, StringComparison comparsion = StringComparison.Ordinal)
    {
        Guard.IsNotNullOrEmpty(left, nameof(left));
        Guard.IsNotNullOrEmpty(right, nameof(right));
        Guard.IsGreaterThanOrEqualTo(startIndex, 0, nameof(startIndex));
        Guard.IsLessThan(startIndex, str.Length, nameof(startIndex));

        List<string> substrings = [];
        // Result stays an empty array when no pair is found.
        string[] result = [.. substrings];

        if (!string.IsNullOrEmpty(str))
        {
            int startingIndex = startIndex;

            while (true)
            {
                int l = str.IndexOf(left, startingIndex, comparsion);
                if (l == -1) break;

                int start = l + left.Length;
                int r = str.IndexOf(right, start, comparsion);
                // An unclosed left ends the scan; text before it has already been collected.
                if (r == -1) break;

                int end = r - start;
                substrings.Add(str.Substring(start, end));

                // The next search starts after this right, so pairs never overlap. Example:
                // "<a><b>" with "<" and ">" gives "a" and "b".
                startingIndex = r + right.Length;
            }

            result = [.. substrings];
        }

        return result;
    }

    /// <summary>
    /// Returns an list of substrings after each instance of left and before right.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="left">the string to the left of the desired substring</param>
    /// <param name="right">the string to the right of the desired substring</param>
    /// <param name="comparsion">optional comparsion type. Default StringComparison.Ordinal</param>
    public static string[] Substrings(this string str, string left, string right, StringComparison comparsion = StringComparison.Ordinal)
    {
        // Throws on an empty str, because the index guard needs 0 to be less than the length.
        return str.Substrings(left, right, 0, comparsion);
    }
}
