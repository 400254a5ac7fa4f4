/*
 * Derives a stable GUID from a string by taking the first 16 bytes of its UTF-8 SHA-256 hash.
 * Results are cached process-wide.
 */
using System.Collections.Concurrent;
using System.Text;

namespace RALBENOR.Utils;

/// <summary>
/// Deterministic GUID derivation for legacy migration.
/// </summary>
public static class GuidHelper
{
    private static readonly ConcurrentDictionary<string, Guid> Cache = new();

    public static Guid FromString(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // GetOrAdd may run the factory twice under a race, but both runs produce the same
        // deterministic result.
        return Cache.GetOrAdd(key, static k =>
        {
            var hashBytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(k));
            var bytes = new byte[16];
            Array.Copy(hashBytes, bytes, 16);
            return new Guid(bytes);
        });
    }
}
