/*
 * Encrypts and decrypts whole files with AES under a key that GenerateKey derives from a password.
 * EncryptFile writes a fresh random IV at the start of the output, followed by the ciphertext.
 * DecryptFile reads the IV back from that same place before decrypting the rest. The two methods
 * therefore only work as a pair, on this layout and with the same password.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MinecraftServerManager.Utils
{
    
    public static class CryptoHelper
    {
        
        /// <summary>
        /// Every key derivation uses this salt, so changing it makes files encrypted earlier
        /// undecryptable with the same password.
        /// </summary>
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("CHANGE_ME_SALT");

        /// <summary>
        /// Key length in bits: 256 / 8 gives the 32 bytes GenerateKey asks for, so AES runs with a
        /// 256-bit key.
        /// </summary>
        private static readonly int KeySize = 256;

        /// <summary>
        /// 加密文件
        /// </summary>
        /// <param name="inputFile">输入文件</param>
        /// <param name="outputFile">输出文件</param>
        /// <param name="password">密码</param>
        public static void EncryptFile(string inputFile, string outputFile, string password)
        {
            var key = GenerateKey(password);

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                // A new random IV per file means encrypting the same input twice gives different
                // output; it must be set before CreateEncryptor, which takes the current Key and
                // IV.
                aes.GenerateIV();

                using (var fsIn = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
                using (var fsOut = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                {
                    // 先写入IV
                    fsOut.Write(aes.IV, 0, aes.IV.Length);

                    // The IV went to fsOut unencrypted, ahead of this stream. Disposing the
                    // CryptoStream at the end of the block writes the final padded block.
                    using (var cryptoStream = new CryptoStream(fsOut, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        fsIn.CopyTo(cryptoStream);
                    }
                }
            }
        }

        /// <summary>
        /// 解密文件
        /// </summary>
        public static void DecryptFile(string inputFile, string outputFile, string password)
        {
            var key = GenerateKey(password);

            using (var aes = Aes.Create())
            {
                aes.Key = key;

                using (var fsIn = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
                {
                    // 读取IV
                    var iv = new byte[aes.BlockSize / 8];
                    // AES has a 128-bit block, so the first 16 bytes of the file are taken as the
                    // IV, matching what EncryptFile wrote.
                    fsIn.Read(iv, 0, iv.Length);
                    aes.IV = iv;

                    // The decryptor reads fsIn from its current position, just past the IV, so
                    // only the ciphertext goes through it.
                    using (var fsOut = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                    using (var cryptoStream = new CryptoStream(fsIn, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        cryptoStream.CopyTo(fsOut);
                    }
                }
            }
        }

        /// <summary>
        /// 生成加密密钥
        /// </summary>
        private static byte[] GenerateKey(string password)
        {
            // PBKDF2 with a fixed salt and 10000 iterations; the same password always gives the
            // same key. An empty or null password is refused before any file is opened.
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("密码不能为空", nameof(password));
            using (var deriveBytes = new Rfc2898DeriveBytes(
                password,
                Salt,
                10000))
            {
                // Returns 32 bytes of PBKDF2 output; this constructor uses SHA-1 as its hash.
                return deriveBytes.GetBytes(KeySize / 8);
            }
        }
    }
}
