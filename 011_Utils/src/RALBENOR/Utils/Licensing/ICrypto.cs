/*
 * Declares decryption of base64 ciphertext with a key string, yielding plaintext.
 */
namespace RALBENOR.Utils.Licensing;

public interface ICrypto
{
    string Decrypt(string base64, string key);
}
