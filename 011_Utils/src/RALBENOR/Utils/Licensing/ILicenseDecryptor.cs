/*
 * Declares turning an encrypted license string into its decrypted text.
 */
namespace RALBENOR.Utils.Licensing;

public interface ILicenseDecryptor
{
    string Decrypt(string encryptedLicense);
}
