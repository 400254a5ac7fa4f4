using System.Security.Cryptography;
using System.Text;
using RALBENOR.Data.Enums;

namespace RALBENOR.Utils.Licensing;

/// <summary>
/// In-memory <see cref="ISeedStore"/>. Each seed is kept as three fragments that XOR to it, so no
/// seed stands whole in memory between uses. Until <see cref="Initialize"/> is called the store
/// holds the locally derived Free-tier seeds, so a run without a licence is a Free-tier run.
/// </summary>
public sealed class SeedStore : ISeedStore
{
    private const int FragmentCount = 3;
    private const int SeedLength = 32;

    private readonly object _gate = new();
    private Dictionary<SeedType, byte[][]> _fragments = new();

    public SeedStore()
    {
        Initialize(null, LicenseTier.Free);
    }

    public void Initialize(byte[]? payloadJson, LicenseTier tier)
    {
        var fragments = new Dictionary<SeedType, byte[][]>();
        foreach (SeedType type in Enum.GetValues<SeedType>())
        {
            byte[] seed = Derive(payloadJson, tier, type);
            fragments[type] = Split(seed);
            CryptographicOperations.ZeroMemory(seed);
        }

        Dictionary<SeedType, byte[][]> old;
        lock (_gate)
        {
            old = _fragments;
            _fragments = fragments;
        }

        foreach (var parts in old.Values)
            foreach (var part in parts)
                CryptographicOperations.ZeroMemory(part);
    }

    public byte[] Reconstruct(SeedType? type = null)
    {
        byte[][] parts;
        lock (_gate)
        {
            parts = _fragments[type ?? SeedType.Primary];
        }

        var seed = new byte[parts[0].Length];
        foreach (var part in parts)
            for (int i = 0; i < seed.Length; i++)
                seed[i] ^= part[i];
        return seed;
    }

    /// <summary>
    /// The seed of one type for one tier: drawn from the licence server's payload when there is
    /// one, else derived locally from the build calibration. The tier and seed type go into the
    /// derivation, so a seed of one tier or type opens no limit blob of another.
    /// </summary>
    private static byte[] Derive(byte[]? payloadJson, LicenseTier tier, SeedType type)
    {
        byte[] material = payloadJson ?? SecurityConstants.BuildCalibration;
        byte[] info = Encoding.UTF8.GetBytes($"{tier}/{type}");
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, material, SeedLength, salt: null, info: info);
    }

    /// <summary>
    /// Splits a seed into random fragments whose XOR is the seed.
    /// </summary>
    private static byte[][] Split(byte[] seed)
    {
        var parts = new byte[FragmentCount][];
        var last = (byte[])seed.Clone();
        for (int f = 0; f < FragmentCount - 1; f++)
        {
            parts[f] = RandomNumberGenerator.GetBytes(seed.Length);
            for (int i = 0; i < last.Length; i++)
                last[i] ^= parts[f][i];
        }
        parts[FragmentCount - 1] = last;
        return parts;
    }
}
