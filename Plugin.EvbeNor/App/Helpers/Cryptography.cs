/*
 * Encrypts and decrypts strings with AES, taking the key and IV as UTF-8 text and exchanging
 * ciphertext as Base64. Encrypt pushes the UTF-8 bytes of the plaintext through a CryptoStream
 * into memory and Base64-encodes the result. Decrypt reverses the steps and reads the decrypted
 * stream back as text. Both calls need the same password and iv strings. PosConfig supplies them
 * as the two halves of the plugin key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.EvbeNor.App.Helpers
{
    public static class Cryptography
    {
        public static string Encrypt(string value, string password, string iv)
        {
            byte[] encrypted;
            using (Aes aesAlg = Aes.Create())
            {
                var toEncrypt = Encoding.UTF8.GetBytes(value);
                // The key bytes must have a length AES accepts: 16, 24 or 32. For example, a
                // 16-character ASCII password gives a 128-bit key. Any other length makes this
                // setter throw.
                aesAlg.Key = Encoding.UTF8.GetBytes(password);
                // The IV must encode to exactly 16 bytes, the AES block size, or the setter
                // throws.
                aesAlg.IV = Encoding.UTF8.GetBytes(iv);
            
                using (var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV))
                {
                    using (var msEncrypt = new MemoryStream())
                    {
                        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            csEncrypt.Write(toEncrypt, 0, toEncrypt.Length);
                            // FlushFinalBlock pads and writes the last block. ToArray must come
                            // after it, or the final block would be missing from the output.
                            csEncrypt.FlushFinalBlock();
                            encrypted = msEncrypt.ToArray();
                        }
                    }
                }
                aesAlg.Clear();
            }

            return System.Convert.ToBase64String(encrypted);
        }

        public static string Decrypt(string encrypted, string password, string iv)
        {
            string decrypted = null;
            // Input that is not valid Base64 throws FormatException here, before any AES object is
            // created.
            var toDecryptAsArray = System.Convert.FromBase64String(encrypted);
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(password);
                aesAlg.IV = Encoding.UTF8.GetBytes(iv);
            
                using (var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV))
                {
                    using (var msDecrypt = new MemoryStream(toDecryptAsArray))
                    {
                        using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            // StreamReader decodes as UTF-8 by default, which matches how Encrypt
                            // turned the text into bytes, so the text round-trips. With a wrong
                            // key or IV the padding check typically fails and throws while
                            // reading.
                            using (var srDecrypt = new StreamReader(csDecrypt))
                            {
                                decrypted = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
                aesAlg.Clear();
            }

            return decrypted;
        }
    }
}
