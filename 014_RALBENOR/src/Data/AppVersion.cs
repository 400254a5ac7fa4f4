/*
 * Computes the app version once, at type initialization, from the entry assembly's attributes, and
 * passes the result through Normalize.
 */
using System.Reflection;

namespace RALBENOR.Data;

/// <summary>
/// Provides the single source of truth for the app version string.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// The normalized app version with no <c>"v"</c> prefix or <c>"+..."</c> build
    /// metadata suffix, read from the entry assembly's informational version or,
    /// failing that, its assembly version.
    /// </summary>
    public static string Current { get; } = Normalize(Assembly.GetEntryAssembly()
        ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
        ?? string.Empty);

    /// <summary>
    /// Strips a leading <c>"v"</c> and any <c>"+..."</c> build-metadata suffix from
    /// <paramref name="version"/>.
    /// </summary>
    public static string Normalize(string version)
    {
        // Precondition: version must not be null. Example: " v1.4.2+sha.9f " trims to
        // "v1.4.2+sha.9f". The v is then dropped in either case, and cutting at the first '+'
        // yields "1.4.2".
        var stripped = version.Trim();
        if (stripped.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            stripped = stripped[1..];

        var plusIndex = stripped.IndexOf('+');
        return plusIndex >= 0 ? stripped[..plusIndex] : stripped;
    }
}
