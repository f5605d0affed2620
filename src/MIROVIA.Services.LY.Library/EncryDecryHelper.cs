/*
 * Provides DES encryption to and from uppercase hex text, plus MD5 hashing to lowercase hex. The
 * DES key and IV are both derived from an MD5 of the given key string, so encrypt and decrypt
 * agree only when given the same key string.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MIROVIA.Services.LY.Library
{
    /// <summary>
    /// 加密解密
    /// </summary>
    public static class EncryDecryHelper
    {
        /// <summary>
        /// DES 加密，返回十六进制字符串
        /// </summary>
        public static string DESEncrypt(string text, string key)
        {
            using (DESCryptoServiceProvider des = CreateDes(key))
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] input = Encoding.UTF8.GetBytes(text);
                using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(input, 0, input.Length);
                    // Flushing writes the final padded block; DES works in 8-byte blocks, so 5
                    // input bytes become 8 output bytes, that is 16 hex characters.
                    cs.FlushFinalBlock();
                }
                StringBuilder ret = new StringBuilder();
                foreach (byte b in ms.ToArray())
                {
                    ret.AppendFormat("{0:X2}", b);
                }
                return ret.ToString();
            }
        }

        /// <summary>
        /// DES 解密
        /// </summary>
        public static string DESDecrypt(string text, string key)
        {
            // Each pair of hex characters becomes one byte; an odd trailing character is ignored,
            // and any non-hex pair throws FormatException.
            byte[] input = new byte[text.Length / 2];
            for (int i = 0; i < input.Length; i++)
            {
                input[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            }
            using (DESCryptoServiceProvider des = CreateDes(key))
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(input, 0, input.Length);
                    cs.FlushFinalBlock();
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// MD5 加密，返回32位小写十六进制字符串
        /// </summary>
        public static string MD5ToString(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder ret = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    // Two lowercase hex digits per byte turn the 16-byte hash into 32 characters.
                    ret.Append(b.ToString("x2"));
                }
                return ret.ToString();
            }
        }

        private static DESCryptoServiceProvider CreateDes(string key)
        {
            // Takes the first 8 of the hash's hex characters, uppercased, as 8 ASCII bytes, which
            // is the DES key length.
            byte[] keyBytes = Encoding.ASCII.GetBytes(MD5ToString(key).Substring(0, 8).ToUpper());
            return new DESCryptoServiceProvider { Key = keyBytes, IV = keyBytes };
        }

        /// <summary>
        /// MD5（小写十六进制）
        /// </summary>
        public static string GetMd5FromString(string text)
        {
            return MD5ToString(text);
        }
    }
}
