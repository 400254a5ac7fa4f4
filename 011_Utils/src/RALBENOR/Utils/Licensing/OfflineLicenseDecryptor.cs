/*
 * Decrypts an offline license string with a public key, leaving the cryptography to an ICrypto
 * that defaults to RsaBouncyCastleCrypto when none is given. Decrypt first tries the KeyGenTestnet
 * key and, if that call throws, retries with the KeyGen key. An exception from the second attempt
 * reaches the caller.
 */
using System;
using RALBENOR.Utils.Security;

namespace RALBENOR.Utils.Licensing
{
    public sealed class OfflineLicenseDecryptor : ILicenseDecryptor
    {
        /// <summary>
        /// Set only in the constructor and never null after it.
        /// </summary>
        private ICrypto crypto { get; }

        #region Constants
        /// <summary>
        /// PEM text with CRLF line breaks, passed as-is to ICrypto.Decrypt as the key argument.
        /// </summary>
        private const string KeyGenTestnet =
            "-----BEGIN PUBLIC KEY-----\r\n" +
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA8EmWJUZ/Osz4vXtUU2S+\r\n" +
            "0M4BP9+s423gjMjoX+qP1iCnlcRcFWxthQGN2CWSMZwR/vY9V0un/nsIxhZSWOH9\r\n" +
            "iKzqUtZD4jt35jqOTeJ3PCSr48JirVDNLet7hRT37Ovfu5iieMN7ZNpkjeIG/CfT\r\n" +
            "/QQl7R+kO/EnTmL3QjLKQNV/HhEbHS2/44x7PPoHqSqkOvl8GW0qtL39gTLWgAe8\r\n" +
            "01/w5PmcQ38CKG0oT2gdJmJqIxNmAEHkatYGHcMDtXRBpOhOSdraFj6SmPyHEmLB\r\n" +
            "ishaq7Jm8NPPNK9QcEQ3q+ERa5M6eM72PpF93g2p5cjKgyzzfoIV09Zb/LJ2aW2g\r\n" +
            "QwIDAQAB\r\n" +
            "-----END PUBLIC KEY-----";

        private const string KeyGen =
            "-----BEGIN PUBLIC KEY-----\r\n" +
            "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAkNcUhYT2f+9kzO3v4LWp\r\n" +
            "iwpUHJyJrlqNZy8mpsIJBRZzIRjyWtmG/nvArP2/9Ae//7GFqCNPpO2TH2hpyhdo\r\n" +
            "ctzVANwG22qtNiRnNQ05THiSNjH/tLS7jeKo1JSiirxyl7YFACD3XchN8RPU+kGH\r\n" +
            "SFFqn/fm05tlxQsiI7eHf7tIzscrFTwC/0kcc+guNI9nCCq+re5FfF5pr5qzZs9V\r\n" +
            "kfvWZmOhVzmkIxA+1moUvkku3H4Pl1BSvx9BsCWgu2iyiyad4YQEKjpQ590W4Qtx\r\n" +
            "n9ZxVcxtW+89YX6kusR9tzW0nSjyAuZQ2Y2dr9jYinEzpgWfeCYCfGQgZIMIqwjZ\r\n" +
            "ljmjDMwCkRJvIBQNqIMQT/afBbfTu6IiLFbJF0QMUd8O+4SPizhGP6LFNIJmZwD/\r\n" +
            "zbFaiRIimhGDoXzd7PcSAkIjVwXZtjElLlMcHLVk3K1eJgd5Fd4csuKcl6xNjCpc\r\n" +
            "ecCcNIyoX8hiwRhHQhEySZ++cclIAdyJy7ESiW9KDCyKW75wZh3F811bk9SwyC/n\r\n" +
            "OtvpqZuZ8QTalwAsnKbTO98AjtjTZC3I0DxhQ14bgsl93Oanzm76r658KBE6+jtv\r\n" +
            "pECIth+gmFNScGz0ZJtnbsBY9yOzqNYqFXM/cqq72ZgczTBKvpgYmNLoNDu1xKWe\r\n" +
            "hw9EaP3GIkCmMb1hNAB6KhECAwEAAQ==\r\n" +
            "-----END PUBLIC KEY-----";

        #endregion

        /// <summary>
        /// Chains with null so the default crypto is chosen in the other constructor.
        /// </summary>
        public OfflineLicenseDecryptor()
            : this(null)
        {
        }

        public OfflineLicenseDecryptor(ICrypto crypto)
        {
            this.crypto = crypto;

            // A null argument is replaced rather than rejected, so callers may pass null to get
            // the default implementation.
            if (this.crypto == null)
            {
                this.crypto = new RsaBouncyCastleCrypto();
            }
        }

        public string Decrypt(string encryptedLicense)
        {
            // Null is rejected before any key is tried, so neither decrypt attempt receives it.
            if (encryptedLicense == null)
            {
                throw new ArgumentNullException("encryptedLicense");
            }

            try
            {
                // Every exception type is caught here, so any failure with the first key, whatever
                // its cause, leads to the second attempt.
                return this.crypto.Decrypt(encryptedLicense, KeyGenTestnet);
            }
            catch (Exception)
            {
                // This attempt is not wrapped, so its failure propagates and the first exception
                // is discarded.
                return this.crypto.Decrypt(encryptedLicense, KeyGen);
            }
        }
    }
}
