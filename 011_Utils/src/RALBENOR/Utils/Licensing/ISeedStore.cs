using RALBENOR.Data.Enums;

namespace RALBENOR.Utils.Licensing;

/// <summary>
/// Holds the licence seeds the tier limits are derived from (<see cref="DeriveLimit"/>), kept in
/// fragments and rebuilt on each use.
/// </summary>
public interface ISeedStore
{
    /// <summary>
    /// Sets the seeds for <paramref name="tier"/>: from the seed payload the licence server sent
    /// (decrypted JSON), or by local derivation when <paramref name="payloadJson"/> is null.
    /// </summary>
    void Initialize(byte[]? payloadJson, LicenseTier tier);

    /// <summary>
    /// Rebuilds one seed from its fragments; null means the primary seed. Each call returns a new
    /// array.
    /// </summary>
    byte[] Reconstruct(SeedType? type = null);
}
