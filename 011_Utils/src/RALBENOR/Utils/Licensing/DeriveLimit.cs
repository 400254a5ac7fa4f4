/*
 * Seals one integer limit into a fixed 32-byte AES-GCM blob whose key depends on a seed,
 * calibration bytes and a restriction id. DeriveKrest turns those three inputs into the key,
 * EncryptBlob writes the blob and Compute opens it again. Both sides must receive identical
 * inputs; any difference makes the tag check fail, and Compute then returns -1.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RALBENOR.Utils.Licensing;
public static class DeriveLimit
{
    private const int NonceLength = 12;
    private const int Int32Length = 4;
    private const int TagLength = 16;
    /// <summary>
    /// The blob holds the nonce at bytes 0–11, the four-byte little-endian ciphertext at 12–15 and
    /// the tag at 16–31, and both methods slice it at these offsets.
    /// </summary>
    private const int BlobLength = NonceLength + Int32Length + TagLength; // 32 bytes total

    public static int Compute(byte[] seed, byte[] buildCalibration, RestrictionId restrictionId, byte[] encryptedBlob)
    {
        // -1 is the failure value for a wrong length here and for failed authentication below, so
        // an encrypted limit of -1 reads the same as a failure.
        if (encryptedBlob.Length != BlobLength)
            return -1;

        byte[] kRest = DeriveKrest(seed, buildCalibration, restrictionId);
        try
        {
            ReadOnlySpan<byte> nonce = encryptedBlob.AsSpan(0, NonceLength);
            ReadOnlySpan<byte> ciphertext = encryptedBlob.AsSpan(NonceLength, Int32Length);
            ReadOnlySpan<byte> tag = encryptedBlob.AsSpan(NonceLength + Int32Length, TagLength);

            Span<byte> plaintext = stackalloc byte[Int32Length];
            using var aesGcm = new AesGcm(kRest, TagLength);
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
            return BinaryPrimitives.ReadInt32LittleEndian(plaintext);
        }
        catch (CryptographicException)
        {
            return -1;
        }
        finally
        {
            // The derived key is zeroed on every exit, including the failure return from the
            // catch.
            CryptographicOperations.ZeroMemory(kRest);
        }
    }

    internal static byte[] EncryptBlob(byte[] seed, byte[] buildCalibration, RestrictionId restrictionId, int limit)
    {
        byte[] kRest = DeriveKrest(seed, buildCalibration, restrictionId);
        try
        {
            byte[] blob = new byte[BlobLength];
            Span<byte> nonce = blob.AsSpan(0, NonceLength);
            Span<byte> tag = blob.AsSpan(NonceLength + Int32Length, TagLength);
            Span<byte> ciphertext = blob.AsSpan(NonceLength, Int32Length);

            // The nonce is not random: it is the first 12 bytes of HMAC-SHA256 over the
            // restriction id under the derived key, so the same inputs and limit always yield the
            // same blob.
            Span<byte> aad = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(aad, (int)restrictionId);
            Span<byte> rngBytes = stackalloc byte[BlobLength];
            HMACSHA256.HashData(kRest, aad, rngBytes);
            rngBytes.Slice(0, NonceLength).CopyTo(nonce);

            Span<byte> plaintext = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(plaintext, limit);

            using var aesGcm = new AesGcm(kRest, TagLength);
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
            return blob;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kRest);
        }
    }

    private static byte[] DeriveKrest(byte[] seed, byte[] buildCalibration, RestrictionId restrictionId)
    {
        int restId = (int)restrictionId;
        // The key input is seed, then calibration, then the restriction id as a little-endian
        // int32; for example, a 16-byte seed and an 8-byte calibration give 28 bytes. HKDF-SHA256
        // then expands them to a 32-byte AES-256 key.
        byte[] ikm = new byte[seed.Length + buildCalibration.Length + 4];
        seed.CopyTo(ikm, 0);
        buildCalibration.CopyTo(ikm, seed.Length);
        BinaryPrimitives.WriteInt32LittleEndian(ikm.AsSpan(seed.Length + buildCalibration.Length), restId);

        return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, outputLength: 32);
    }
}
