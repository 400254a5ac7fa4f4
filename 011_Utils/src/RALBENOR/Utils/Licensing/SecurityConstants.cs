using System.Security.Cryptography;
using RALBENOR.Data.Enums;

namespace RALBENOR.Utils.Licensing;

/// <summary>
/// The build's licence data for <see cref="DeriveLimit"/>: the build calibration that goes into
/// every limit key, and the sealed limit blobs, one per seed, restriction and tier. A release
/// build carries them; this tree does not hold them, so here the calibration is empty and no seed
/// has a blob. <see cref="DeriveLimit.Compute"/> then answers -1 for every limit, and the callers
/// take their minimum limits.
/// </summary>
public static class SecurityConstants
{
    private static readonly byte[] s_buildCalibration = Array.Empty<byte>();

    /// <summary>
    /// Sealed limit blobs keyed by the SHA-256 of the seed (hex), the restriction and the tier.
    /// </summary>
    private static readonly IReadOnlyDictionary<(string Seed, RestrictionId Restriction, LicenseTier Tier), byte[]> s_blobs =
        new Dictionary<(string, RestrictionId, LicenseTier), byte[]>();

    /// <summary>
    /// A copy of the build calibration.
    /// </summary>
    public static byte[] BuildCalibration => (byte[])s_buildCalibration.Clone();

    /// <summary>
    /// A copy of the sealed blob for this seed, restriction and tier; an empty array when the
    /// build holds none, which <see cref="DeriveLimit.Compute"/> reads as a bad blob.
    /// </summary>
    public static byte[] GetBlobForSeed(byte[] seed, RestrictionId restrictionId, LicenseTier tier)
    {
        ArgumentNullException.ThrowIfNull(seed);
        string seedId = Convert.ToHexString(SHA256.HashData(seed));
        return s_blobs.TryGetValue((seedId, restrictionId, tier), out var blob)
            ? (byte[])blob.Clone()
            : Array.Empty<byte>();
    }
}
