using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Renrebex.Deployment
{
    /// <summary>
    /// Implements basic encryption and decryption API.
    /// </summary>
    public static class EncryptionUtil
    {
        /// <summary>
        /// 8 bytes, the DES key size.
        /// </summary>
        private static readonly byte[] Key =
        {
            0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08
        };

        /// <summary>
        /// One shared DES instance: ECB with no padding, so every input must be a whole number of
        /// 8-byte blocks.
        /// </summary>
        private static readonly DESCryptoServiceProvider Algorithm =
            new DESCryptoServiceProvider
            {
                Key = Key,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.None
            };

        /// <summary>
        /// Chooses the cipher in EncryptData and DecryptData; null options mean Legacy.
        /// </summary>
        public enum CryptTechnique
        {
            eCryptTech_Legacy = 1,
            eCryptTech_T1     = 2,
            eCryptTech_T2     = 3
        }

        public class CryptOptions
        {
            public CryptTechnique technique { get; set; }
        }

        private static byte[] xor_set1 = 
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private static byte[] xor_set2 =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// 32 bytes, an AES-256 key, stored masked and XORed with both mask tables before use.
        /// </summary>
        private static byte[] T1_Key =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// 16 bytes, one AES block, as CBC needs.
        /// </summary>
        private static byte[] T1_IV =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private static byte[] T2_Key =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private static byte[] T2_IV =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Encrypts the specified UTF8 string.
        /// Uses a DES cryptographic service provider to encrypt.
        /// </summary>
        /// <param name="value">Unencrypted value.</param>
        /// <returns>Encrypted value.</returns>
        private static string Encrypt(string value)
        {
            var utf8 = Encoding.UTF8.GetBytes(value);
            // Zero-fills up to a multiple of 32, which is also whole DES blocks. 5 bytes -> 32, 32
            // -> 32, 33 -> 64. Empty input gives (0-1)/32 = 0, +1, *32 = 32.
            var padded = ((Encoding.UTF8.GetBytes( value ).Length - 1) / 32 + 1) * 32;
            var toBeEncryptedAsUTF8 = new Byte[padded];

            utf8.CopyTo(toBeEncryptedAsUTF8, 0);

            return Encrypt(toBeEncryptedAsUTF8, Algorithm);
        }

        private static string Encrypt(byte[] bytes, SymmetricAlgorithm algorithm)
        {
            MemoryStream memoryStream = null;
            CryptoStream cryptoStream = null;

            try
            {
                memoryStream = new MemoryStream();
                cryptoStream = new CryptoStream(memoryStream,
                                                algorithm.CreateEncryptor(),
                                                CryptoStreamMode.Write);
                cryptoStream.Write(bytes, 0, bytes.Length);
                var encryptedBytes = memoryStream.ToArray();

                return Convert.ToBase64String(encryptedBytes);
            }
            finally
            {
                if (cryptoStream != null)
                {
                    cryptoStream.Close();
                }

                if (memoryStream != null)
                {
                    memoryStream.Close();
                }
            }
        }

        /// <summary>
        /// Decrypts the specified encrypted UTF8 string.
        /// Uses a DES cryptographic service provider to decrypt.
        /// </summary>
        /// <param name="encryptedString">Encrypted value.</param>
        /// <returns>Unencrypted UTF8 string.</returns>
        private static string Decrypt(string encryptedString)
        {
            var memoryStream = new MemoryStream(Convert.FromBase64String(encryptedString));
            CryptoStream cryptoStream = new CryptoStream(memoryStream, Algorithm.CreateDecryptor(), CryptoStreamMode.Read);
            var streamReader = new StreamReader(cryptoStream);
            var content = streamReader.ReadToEnd();
            streamReader.Close();
            cryptoStream.Close();
            memoryStream.Close();

            // Strips the zero fill, so a plaintext that itself ends in NUL characters comes back
            // shorter.
            return content.TrimEnd('\0');
        }

        /// <summary>
        /// Loops over bs1's length, so bs2 and r must be at least that long or an
        /// IndexOutOfRangeException is thrown.
        /// </summary>
        private static void byteset_xor(byte[] bs1, byte[] bs2, byte[] r)
        {
            for ( int i = 0; i < bs1.Length; i++ )
                r[ i ] = (byte)(bs1[ i ] ^ bs2[ i ]);
        }

        /// <summary>
        /// The result goes into key, which the caller sizes to the table's length.
        /// </summary>
        private static void deobfuscate( byte[] obfuscatedKey, byte[] key)
        {
            byte[] tmp = new byte[obfuscatedKey.Length];
            byteset_xor(obfuscatedKey, xor_set1, tmp);
            byteset_xor(tmp, xor_set2, key);
        }

        private static string AesEncrypt_internal(byte[] bytes, SymmetricAlgorithm algorithm)
        {
            MemoryStream memoryStream = null;
            CryptoStream cryptoStream = null;

            try
            {
                memoryStream = new MemoryStream();
                cryptoStream = new CryptoStream(memoryStream,
                                                algorithm.CreateEncryptor(),
                                                CryptoStreamMode.Write);
                cryptoStream.Write(bytes, 0, bytes.Length);
                var encryptedBytes = memoryStream.ToArray();

                return Convert.ToBase64String(encryptedBytes);
            }
            finally
            {
                if (cryptoStream != null)
                {
                    cryptoStream.Close();
                }

                if (memoryStream != null)
                {
                    memoryStream.Close();
                }
            }
        }

        private static string AesEncrypt(string value, byte[] k, byte[] iv)
        {
            AesCryptoServiceProvider aes_provider =
                new AesCryptoServiceProvider {Key = k, BlockSize = 128, IV = iv, Mode = CipherMode.CBC, Padding = PaddingMode.None};

            int padded = 0;
            var utf8 = Encoding.UTF8.GetBytes(value);
            // Zero-fills to 16-byte blocks: 5 -> 16, 17 -> 32, empty -> 16.
            padded = ((Encoding.UTF8.GetBytes( value ).Length - 1) / 16 + 1) * 16;
            var toBeEncryptedAsUTF8 = new Byte[padded];

            utf8.CopyTo(toBeEncryptedAsUTF8, 0);

            var r = AesEncrypt_internal(toBeEncryptedAsUTF8, aes_provider);
            return r;
        }

        private static string AesDecrypt(string encryptedString, byte[] k, byte[] iv)
        {
            AesCryptoServiceProvider aes_provider =
                new AesCryptoServiceProvider { Key = k, BlockSize = 128, IV = iv, Mode = CipherMode.CBC, Padding = PaddingMode.None };

            var memoryStream = new MemoryStream(Convert.FromBase64String(encryptedString));
            CryptoStream cryptoStream = new CryptoStream(memoryStream, aes_provider.CreateDecryptor(), CryptoStreamMode.Read);
            var streamReader = new StreamReader(cryptoStream);
            var content = streamReader.ReadToEnd();
            streamReader.Close();
            cryptoStream.Close();
            memoryStream.Close();

            // The zero fill is trimmed as in Decrypt.
            return content.TrimEnd('\0');
        }

        public static string EncryptData(string value,
            EncryptionUtil.CryptOptions options = null)
        {
            string r = null;

           // A technique outside the three enum values matches no branch and returns null.
           if (options == null ||
               options.technique == CryptTechnique.eCryptTech_Legacy)
            {
                r = EncryptionUtil.Encrypt(value);
            }
            else if (options.technique == CryptTechnique.eCryptTech_T1)
            {
                byte[] k = new byte[T1_Key.Length];
                deobfuscate( T1_Key, k);
                r = AesEncrypt( value, k, T1_IV);
            }
            else if (options.technique == CryptTechnique.eCryptTech_T2)
            {
                byte[] k = new byte[T2_Key.Length];
                deobfuscate(T2_Key, k);
                r = AesEncrypt(value, k, T2_IV);
            }

            return r;
        }

        public static byte[] EncryptData(byte[] bytes,
            EncryptionUtil.CryptOptions options = null)
        {
            // Bytes are read as UTF-8 text; the base64 result comes back as UTF-8 bytes.
            return Encoding.UTF8.GetBytes(EncryptData(Encoding.UTF8.GetString(bytes), options));
        }

        public static string DecryptData(string value,
            EncryptionUtil.CryptOptions options = null)
        {
            string r = null;
            if (options == null ||
                options.technique == CryptTechnique.eCryptTech_Legacy)
            {
                r = EncryptionUtil.Decrypt(value);
            }
            else if (options.technique == CryptTechnique.eCryptTech_T1)
            {
                byte[] k = new byte[T1_Key.Length];
                deobfuscate(T1_Key, k);
                r = AesDecrypt(value, k, T1_IV);
            }
            else if (options.technique == CryptTechnique.eCryptTech_T2)
            {
                byte[] k = new byte[T2_Key.Length];
                deobfuscate(T2_Key, k);
                r = AesDecrypt(value, k, T2_IV);
            }
            return r;
        }

        public static byte[] DecryptData(byte[] bytes, EncryptionUtil.CryptOptions options = null)
        {
           // Input must be base64 text in UTF-8, as the byte overload of EncryptData produces.
           return Encoding.UTF8.GetBytes(DecryptData(Encoding.UTF8.GetString(bytes), options));
        }
    }
}
