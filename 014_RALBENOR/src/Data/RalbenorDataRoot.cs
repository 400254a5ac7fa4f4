/*
 * Holds a single process-wide data root behind a lock. If Current is read before Initialize, the
 * root is fixed to DefaultUserRoot and marked as implicit. A later Initialize succeeds only when
 * it resolves to that same full path, compared case-insensitively on Windows and exactly
 * elsewhere.
 */
using System;
using System.IO;

namespace RALBENOR.Data;

/// <summary>
/// Process-global RALBENOR data root used when user Documents live somewhere other than
/// <see cref="Environment.SpecialFolder.MyDocuments"/>. Initialize once before any
/// user-data path is read.
/// </summary>
public static class RalbenorDataRoot
{
    public static string? Current
    {
        get
        {
            lock (Sync)
            {
                if (_current is null)
                {
                    // Once a read has locked in the default, any Initialize call with a different
                    // path throws.
                    _current = DefaultUserRoot;
                    _resolvedImplicitly = true;
                }

                return _current;
            }
        }
    }

    /// <summary>
    /// True when the root fell back to MyDocuments implicitly; false once set by <see cref="Initialize"/>.
    /// </summary>
    public static bool WasImplicitlyResolved
    {
        get
        {
            lock (Sync)
                return _resolvedImplicitly;
        }
    }

    public static string DefaultUserRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RALBENOR");

    public static void Initialize(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("RALBENOR data root must be a non-empty path.", nameof(root));

        // Resolved outside the lock. A relative root becomes absolute against the working
        // directory, so "data" and "./data" count as the same root.
        var full = Path.GetFullPath(root);
        lock (Sync)
        {
            if (_current is not null)
            {
                // Repeated calls with an equivalent path do nothing rather than throw.
                if (string.Equals(_current, full, RootComparison))
                    return;

                throw new InvalidOperationException(
                    $"RALBENOR data root is already '{_current}' and cannot be changed to '{full}'. " +
                    (_resolvedImplicitly
                        ? "It resolved implicitly, meaning a user-data path was read before Initialize ran."
                        : "Initialize must be called exactly once, before any user-data path is read."));
            }

            _current = full;
            _resolvedImplicitly = false;
        }
    }

    private static StringComparison RootComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    static readonly object Sync = new();
    static string? _current;
    static bool _resolvedImplicitly;
}
