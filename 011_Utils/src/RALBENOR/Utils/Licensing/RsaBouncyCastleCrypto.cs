/*
 * Decodes base64 ciphertext, reads an RSA key from PEM text with BouncyCastle, and decrypts a
 * single PKCS#1 v1.5 padded block, returning the result as UTF-8 text.
 */
using System;
using System.IO;
using System.Text;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.OpenSsl;

namespace RALBENOR.Utils.Licensing;

public sealed class RsaBouncyCastleCrypto: ICrypto
{
    public string Decrypt(string base64, string key)
    {
        byte[] toDecryptArray = Convert.FromBase64String(base64);

        // PKCS#1 encoding wraps the raw RSA engine so that padding is removed from the decrypted
        // block.
        var rsaPkcs1Encoding = new Pkcs1Encoding(new RsaEngine());
        byte[] resultArray;
        using (var stringReader = new StringReader(key))
        {
            if (new PemReader(stringReader).ReadObject() is AsymmetricKeyParameter asymmetricKeyParameter)
            {
                // Passing false initialises the encoding for decryption.
                rsaPkcs1Encoding.Init(false, asymmetricKeyParameter);
            }
        }

        // Only one block is processed, so the ciphertext must be a single RSA block.
        resultArray = rsaPkcs1Encoding.ProcessBlock(toDecryptArray, 0, toDecryptArray.Length);
        return Encoding.UTF8.GetString(resultArray);
    }
}
