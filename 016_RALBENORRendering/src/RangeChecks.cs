/// <summary>
/// Validation helpers for timeouts and configured limits.
/// </summary>
internal static class RangeChecks
{
    public static void ValidateTimeout(TimeSpan timeout)
    {
        // Negative spans are rejected except InfiniteTimeSpan, which is minus one millisecond;
        // zero passes.
        if (timeout < TimeSpan.Zero && timeout != System.Threading.Timeout.InfiniteTimeSpan)
            throw new ArgumentOutOfRangeException(nameof(timeout), timeout, "Timeout must be non-negative or System.Threading.Timeout.InfiniteTimeSpan.");
    }

    /// <summary>
    /// Throws when value is null; otherwise returns maxValue unchanged if it is at least value. For
    /// example, value 30 with maxValue 45 returns 45, and maxValue 20 throws.
    /// </summary>
    public static ulong EnsureAtLeast(string propertyName, ulong fallbackTimeout, ulong? value, ulong maxValue)
    {
        ulong resolved = value ?? throw new InvalidOperationException($"{propertyName} default is {fallbackTimeout}, but no default was found.");
        if (maxValue < resolved)
        {
            throw new InvalidOperationException(
                $"{propertyName} setting ({maxValue}) must be at least the default ({resolved}).");
        }

        return maxValue;
    }

    /// <summary>
    /// The timeout is checked first, so a bad timeout throws ArgumentOutOfRangeException before
    /// value or maxValue are examined.
    /// </summary>
    public static void EnsureAtMost(string propertyName, ulong fallbackTimeout, ulong? value, ulong maxValue, TimeSpan timeout)
    {
        ValidateTimeout(timeout);

        if (value == null)
        {
            throw new InvalidOperationException($"{propertyName} default is {fallbackTimeout}, but no default was found.");
        }

        // A null value has already thrown, so this compares two real numbers; maxValue equal to
        // value passes.
        if (maxValue > value)
        {
            throw new InvalidOperationException(
                $"{propertyName} setting ({maxValue}) must be at most the current default of {value} (got {maxValue}).");
        }
    }
}
