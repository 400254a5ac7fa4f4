/*
 * Keeps one license entitlement in a local file encrypted with AES-GCM under a key derived by
 * PBKDF2 from the current hardware id, so the file only decrypts on a machine reporting the same
 * id. Save and Clear run under one lock, and Save writes a temp file that is then renamed over the
 * target. Load rejects an entry that belongs to another machine, was written in the future, has
 * outlived its offline grace window or has expired. Failures are logged, and save and migration
 * problems are also passed to the static OnLicenseCacheAtRisk hook.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RALBENOR.Data;
using RALBENOR.Data.Models.Licensing;
using Serilog;

namespace RALBENOR.Utils.Licensing;

public sealed class EntitlementCache : IEntitlementCache
{
    /// <summary>
    /// A single static handler shared by every instance, receiving a message, a context dictionary
    /// and tags; while it is null, problems are only logged.
    /// </summary>
    private static Action<string, IDictionary<string, object?>, string[]>? _onLicenseCacheAtRisk;
    public static Action<string, IDictionary<string, object?>, string[]>? OnLicenseCacheAtRisk
    {
        get => _onLicenseCacheAtRisk;
        set => _onLicenseCacheAtRisk = value;
    }

    /// <summary>
    /// Caps the grace window whatever the entitlement claims: a claim of 120 days is treated as 90.
    /// </summary>
    public const int MaxOfflineGraceDays = 90;
    private const int Pbkdf2Iterations = 100_000;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly byte[] Salt = [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    ];

    private readonly IHardwareIdProvider _hwId;
    private readonly ITimingProvider _timing;
    private readonly string _cachePath;
    /// <summary>
    /// Serializes Save and Clear; Load reads the file without taking it.
    /// </summary>
    private readonly object _gate = new();

    public EntitlementCache(
        IHardwareIdProvider hwId,
        ITimingProvider timing,
        string? cachePathOverride = null,
        string? legacyCachePathToMigrate = null)
    {
        _hwId = hwId;
        _timing = timing;
        // Without an override, the file goes under the user's local application data folder.
        _cachePath = cachePathOverride
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RALBENOR",
                "entitlement.enc");

        // Migration runs inside the constructor, so it finishes before any Save or Load on this
        // instance.
        if (legacyCachePathToMigrate is not null)
            MigrateLegacyCache(legacyCachePathToMigrate, _cachePath);
    }

    private static void MigrateLegacyCache(string legacyPath, string newPath)
    {
        try
        {
            // Paths are compared ignoring case, and a path equal to the target means there is
            // nothing to move.
            if (string.Equals(legacyPath, newPath, StringComparison.OrdinalIgnoreCase))
                return;

            // An existing file at the new path wins, and the legacy file is then left where it is.
            if (File.Exists(newPath))
                return;

            if (!File.Exists(legacyPath))
                return;

            string? dir = Path.GetDirectoryName(newPath);
            if (dir is not null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The file is moved, not copied, so after success the legacy path no longer exists.
            File.Move(legacyPath, newPath);
            Log.Information("Migrated entitlement cache out of Velopack install root: {Legacy} → {New}", legacyPath, newPath);

            EmitRiskSignal(
                "Entitlement cache migrated out of Velopack install root",
                new Dictionary<string, object?>
                {
                    ["legacy_path"] = legacyPath,
                    ["new_path"] = newPath,
                },
                ["license-cache-migrated"]);
        }
        catch (Exception ex)
        {
            // Migration failures are logged and reported but never escape the constructor.
            Log.Warning(ex, "Failed to migrate entitlement cache from {Legacy} → {New}", legacyPath, newPath);
            EmitRiskSignal(
                $"Entitlement cache migration failed: {ex.GetType().Name}",
                new Dictionary<string, object?>
                {
                    ["legacy_path"] = legacyPath,
                    ["new_path"] = newPath,
                    ["exception"] = ex.GetType().Name,
                    ["message"] = ex.Message,
                },
                ["license-cache-migration-failed", ex.GetType().Name]);
        }
    }

    public void Save(CachedEntitlement entitlement)
    {
        lock (_gate)
        {
            try
            {
                byte[] json = JsonSerializer.SerializeToUtf8Bytes(entitlement);
                byte[] encrypted = Encrypt(json);

                string? dir = Path.GetDirectoryName(_cachePath);
                if (dir is not null && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Writing to a temp file first and then renaming it means an interrupted write
                // leaves the previous cache whole rather than a truncated file.
                string tmp = _cachePath + ".tmp";
                File.WriteAllBytes(tmp, encrypted);
                File.Move(tmp, _cachePath, overwrite: true);
            }
            catch (Exception ex)
            {
                // Save never throws to its caller; the only traces of a failure are the log entry
                // and the risk signal.
                Log.Warning(ex, "Failed to save entitlement cache to {Path}", _cachePath);
                EmitRiskSignal(
                    $"Entitlement cache save failed: {ex.GetType().Name}",
                    new Dictionary<string, object?>
                    {
                        ["path"] = _cachePath,
                        ["exception"] = ex.GetType().Name,
                        ["message"] = ex.Message,
                    },
                    ["license-cache-save-failed", ex.GetType().Name]);
            }
        }
    }

    /// <summary>
    /// Hands a license-risk signal to the host application via
    /// <see cref="OnLicenseCacheAtRisk"/>. Never throws;
    /// a misbehaving handler must not mask the original cache issue.
    /// </summary>
    private static void EmitRiskSignal(string message, IDictionary<string, object?> context, string[] tags)
    {
        try
        {
            OnLicenseCacheAtRisk?.Invoke(message, context, tags);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "OnLicenseCacheAtRisk handler threw");
        }
    }

    public CachedEntitlement? Load()
    {
        if (!File.Exists(_cachePath))
            return null;

        try
        {
            byte[] encrypted = File.ReadAllBytes(_cachePath);
            byte[] raw = Decrypt(encrypted);
            var cached = JsonSerializer.Deserialize<CachedEntitlement>(raw);

            if (cached is null)
                return null;

            var now = _timing.GetNowUtc();
            var hwIdCurrent = _hwId.GetHardwareId();

            // Decryption already depends on the hardware id; this ordinal comparison also rejects
            // a payload whose stored id differs from the current one.
            if (!string.Equals(cached.HardwareId, hwIdCurrent, StringComparison.Ordinal))
                return null;

            // A local timestamp later than now means the clock now reads earlier than it did at
            // save time, and the entry is refused.
            if (cached.LocalTimestamp > now)
                return null;

            // Age is counted from the server timestamp: with a grace period of 30 days, an entry
            // saved 31 days ago gives 31 > 30 and is rejected.
            var elapsed = now - cached.ServerTimestamp;
            int graceDays = Math.Min(cached.Entitlement.OfflineGraceDays, MaxOfflineGraceDays);

            if (elapsed.TotalDays > graceDays)
                return null;

            // An expiry equal to now already counts as expired.
            if (cached.Entitlement.EntitlementExpiry.HasValue &&
                cached.Entitlement.EntitlementExpiry.Value <= now)
                return null;

            return cached;
        }
        catch (Exception ex)
        {
            // A missing key match (tag failure), a truncated file or bad JSON all end here and
            // yield null, the same as having no cache.
            Log.Warning(ex, "Failed to load entitlement cache from {Path}", _cachePath);
            return null;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            try { File.Delete(_cachePath); }
            catch (FileNotFoundException) { }
        }
    }

    private byte[] Encrypt(byte[] plaintext)
    {
        // The key is recomputed with 100,000 PBKDF2 iterations on every call, so each Save and
        // each Load pays that cost.
        using var pbkdf2 = new Rfc2898DeriveBytes(
            _hwId.GetHardwareId(), Salt, Pbkdf2Iterations, HashAlgorithmName.SHA256);
        byte[] key = pbkdf2.GetBytes(32);

        byte[] nonce = new byte[NonceSize];
        RandomNumberGenerator.Fill(nonce);

        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[TagSize];

        using var aesGcm = new AesGcm(key, TagSize);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // File layout is nonce, then ciphertext, then tag; a 200-byte JSON payload becomes 228
        // bytes.
        byte[] result = new byte[NonceSize + ciphertext.Length + TagSize];
        nonce.CopyTo(result, 0);
        ciphertext.CopyTo(result, NonceSize);
        tag.CopyTo(result, NonceSize + ciphertext.Length);
        return result;
    }

    private byte[] Decrypt(byte[] encrypted)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(
            _hwId.GetHardwareId(), Salt, Pbkdf2Iterations, HashAlgorithmName.SHA256);
        byte[] key = pbkdf2.GetBytes(32);

        var nonce = encrypted.AsSpan(0, NonceSize);
        // The tag is read from the end, so the middle is whatever lies between; input shorter than
        // 28 bytes makes the slicing throw, which Load catches.
        var tag = encrypted.AsSpan(encrypted.Length - TagSize);
        var ciphertext = encrypted.AsSpan(NonceSize, encrypted.Length - NonceSize - TagSize);

        byte[] plaintext = new byte[ciphertext.Length];

        using var aesGcm = new AesGcm(key, TagSize);
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);

        return plaintext;
    }
}
