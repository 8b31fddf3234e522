using System;
using System.Security.Cryptography;
using System.Text;

namespace lorbeLor
{
    public class clsEncryption
    {
        // Base64 of the 16-byte IV followed by the AES-256-CBC (PKCS7) ciphertext, keyed by SHA-256 of the key's UTF-8 bytes.
        public string AesDecryptString(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (SHA256 sha = SHA256.Create())
            using (Aes aes = Aes.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
        }
    }
}
