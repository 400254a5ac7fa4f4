/*
 * Turns a packed resource stream into a readable MemoryStream. UnpackStream reads a
 * length-prefixed header and an IV, XORs the header with the IV, then parses flag bits, an
 * algorithm code and key material from it. CreateAlgorithm maps that code to a cipher, with
 * XorCipher as the custom choice. Depending on the flag bits, the rest of the input is decrypted
 * through a CryptoStream and then optionally inflated by Inflater.CopyStream, or it is inflated or
 * copied directly. The result is always rewound to position zero before it is returned.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

internal sealed class ResourceUnpacker
{
    public static Stream UnpackStream(Stream input)
    {
        BinaryReader reader = new BinaryReader(input);
        // The header length is an unsigned 16-bit prefix (0 to 65535 bytes), while the IV length
        // is a single byte (0 to 255).
        int headerLength = reader.ReadUInt16();
        byte[] header = new byte[headerLength];
        reader.Read(header, 0, headerLength);
        int ivLength = reader.ReadByte();
        byte[] iv = new byte[ivLength];
        reader.Read(iv, 0, iv.Length);
        // Each header byte is XORed with the IV byte at its index modulo the IV length, so with a
        // 5-byte IV header byte 7 uses iv[2]; an empty IV with a non-empty header divides by zero
        // here.
        for (int i = 0; i < headerLength; i++)
        {
            header[i] = (byte)(header[i] ^ iv[i % ivLength]);
        }

        byte flags = 0;
        SymmetricAlgorithm algorithm = null;
        BinaryReader headerReader = new BinaryReader(new MemoryStream(header, writable: false));
        try
        {
            // The leading length-prefixed string is read only to move past it, and its value is
            // discarded.
            headerReader.ReadString();
            flags = headerReader.ReadByte();
            byte algorithmCode = headerReader.ReadByte();
            byte keyOffset = headerReader.ReadByte();
            int keyLength = headerReader.ReadByte();
            byte[] key = new byte[keyLength];
            headerReader.Read(key, 0, keyLength);
            // For offsets below 64 the key comes from the header bytes. Otherwise keyLength bytes
            // are copied from the executing assembly's public key starting at keyOffset + 12, so
            // an offset of 70 reads from byte 82.
            if (keyOffset < 64)
            {
                headerReader.Read(key, 0, keyLength);
            }
            else
            {
                byte[] publicKey = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
                if (publicKey == null)
                {
                    // A null public key leaves no source for the key, so unpacking stops with an
                    // exception.
                    throw new InvalidOperationException();
                }

                Buffer.BlockCopy(publicKey, keyOffset + 12, key, 0, keyLength);
            }

            // The IV and Key setters reject sizes the chosen algorithm does not allow, so the
            // header must carry sizes matching the algorithm code.
            algorithm = CreateAlgorithm(algorithmCode);
            algorithm.IV = iv;
            algorithm.Key = key;
        }
        finally
        {
            if (headerReader != null)
            {
                ((IDisposable)headerReader).Dispose();
            }
        }

        MemoryStream result = new MemoryStream();
        // Bit value 2 selects decryption, and bit value 1 then adds inflation of the decrypted
        // bytes. Data that is not decrypted is inflated only when flags equal exactly 1, and every
        // other value falls through to a plain copy.
        if ((flags & 2) != 0)
        {
            // The CryptoStream reads from the reader's underlying stream, which already sits just
            // past the IV; disposing the CryptoStream also closes that stream.
            CryptoStream cryptoStream = new CryptoStream(reader.BaseStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read);
            try
            {
                CopyAllBytes(cryptoStream, result);
            }
            finally
            {
                if (cryptoStream != null)
                {
                    ((IDisposable)cryptoStream).Dispose();
                }
            }

            if ((flags & 1) != 0)
            {
                // Rewinding is needed because CopyAllBytes left the position at the end of the
                // decrypted bytes, and inflation must start from the first byte.
                result.Position = 0L;
                MemoryStream decompressed = new MemoryStream();
                Inflater.CopyStream(result, decompressed);
                result = decompressed;
            }
        }
        else if (flags == 1)
        {
            Inflater.CopyStream(reader.BaseStream, result);
        }
        else
        {
            CopyAllBytes(reader.BaseStream, result);
        }

        // Every branch leaves result positioned at its end, so it is rewound for the caller.
        result.Position = 0L;
        return result;
    }

    /// <summary>
    /// Maps a one-byte code to a new cipher instance; any code outside 1 to 6 throws
    /// NotSupportedException naming the code.
    /// </summary>
    public static SymmetricAlgorithm CreateAlgorithm(byte code)
    {
        return code switch
        {
            1 => DES.Create(),
            2 => Aes.Create(),
            3 => TripleDES.Create(),
            4 => Rijndael.Create(),
            5 => RC2.Create(),
            6 => new XorCipher(),
            _ => throw new NotSupportedException(string.Format("Not supported encryption code {0}", code)),
        };
    }

    /// <summary>
    /// Copies in 4096-byte chunks until Read returns zero or less; it neither rewinds nor flushes
    /// either stream.
    /// </summary>
    public static void CopyAllBytes(Stream source, Stream destination)
    {
        byte[] array = new byte[4096];
        while (true)
        {
            int num = source.Read(array, 0, array.Length);
            if (num <= 0)
            {
                break;
            }

            destination.Write(array, 0, num);
        }
    }
}

/// <summary>
/// A SymmetricAlgorithm that is also its own transform: key and block size are fixed at 128 bits,
/// and each data byte is XORed with a key byte chosen through the IV.
/// </summary>
internal sealed class XorCipher : SymmetricAlgorithm, ICryptoTransform, IDisposable
{
    public XorCipher()
    {
        LegalKeySizesValue = new KeySizes[1]
        {
            new KeySizes(128, 128, 0)
        };
        LegalBlockSizesValue = new KeySizes[1]
        {
            new KeySizes(128, 128, 0)
        };
        KeySize = 128;
        BlockSize = 128;
    }

    public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
    {
        // Copies into the existing Key and IV arrays instead of replacing them, so the key and iv
        // arguments must fit those arrays. The returned transform is this same object, shared by
        // every caller.
        key.CopyTo(Key, 0);
        iv.CopyTo(IV, 0);
        return this;
    }

    public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
    {
        key.CopyTo(Key, 0);
        iv.CopyTo(IV, 0);
        return this;
    }

    public override void GenerateIV()
    {
        byte[] array = new byte[16];
        RandomNumberGenerator.Fill(array);
        IV = array;
    }

    public override void GenerateKey()
    {
        byte[] array = new byte[16];
        RandomNumberGenerator.Fill(array);
        Key = array;
    }

    /// <summary>
    /// Each output byte is input XOR Key[IV[i % ivLength] % keyLength], so encryption and
    /// decryption are the same operation; for example, with a 16-byte key and IV[3] = 20, byte 3 is
    /// XORed with Key[4]. The index restarts at zero on each call, but CryptoStream passes whole
    /// 16-byte blocks and the IV is 16 bytes, so the pattern matches a continuous count.
    /// </summary>
    public int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
    {
        int keyLength = Key.Length;
        int ivLength = IV.Length;
        for (int i = 0; i < count; i++)
        {
            int ivByte = IV[i % ivLength];
            output[i + outputOffset] = (byte)(input[i + inputOffset] ^ Key[ivByte % keyLength]);
        }

        return count;
    }

    /// <summary>
    /// The trailing partial block gets the same XOR into a new array of exactly count bytes, so no
    /// padding is added or removed.
    /// </summary>
    public byte[] TransformFinalBlock(byte[] input, int inputOffset, int count)
    {
        byte[] array = new byte[count];
        TransformBlock(input, inputOffset, count, array, 0);
        return array;
    }

    public bool CanReuseTransform
    {
        get
        {
            return true;
        }
    }

    public bool CanTransformMultipleBlocks
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// The 16-byte input and output blocks match the 128-bit BlockSize set in the constructor.
    /// </summary>
    public int InputBlockSize
    {
        get
        {
            return 16;
        }
    }

    public int OutputBlockSize
    {
        get
        {
            return 16;
        }
    }
}
