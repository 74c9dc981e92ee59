using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace PELTANIX.Common.Utilities
{
    /// <summary>
    /// Decrypts values stored encrypted in the settings table: base64 text, TripleDES in ECB mode
    /// with PKCS7 padding, UTF-8 plain text.
    /// </summary>
    public static class SecurityHelper
    {
        /// <summary>
        /// Decrypts with the appSettings SecurityKey, MD5-hashed when useHashing is true.
        /// </summary>
        public static string Decrypt(string cipherText, bool useHashing)
        {
            string strKey = ConfigurationManager.AppSettings["SecurityKey"];
            return Decrypt(cipherText, useHashing ? HashKey(strKey) : Encoding.UTF8.GetBytes(strKey));
        }

        /// <summary>
        /// Decrypts with the given key, MD5-hashed.
        /// </summary>
        public static string Decrypt(string cipherText, string key)
        {
            return Decrypt(cipherText, HashKey(key));
        }

        private static byte[] HashKey(string key)
        {
            using (MD5 oMD5 = MD5.Create())
            {
                return oMD5.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
        }

        /// <summary>
        /// Empty text gives empty text. A wrong key or text that is no such cipher throws.
        /// </summary>
        private static string Decrypt(string cipherText, byte[] key)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }

            byte[] arrCipher = Convert.FromBase64String(cipherText);
            using (TripleDES oTripleDES = TripleDES.Create())
            {
                oTripleDES.Key = key;
                oTripleDES.Mode = CipherMode.ECB;
                oTripleDES.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform oDecryptor = oTripleDES.CreateDecryptor())
                {
                    byte[] arrPlain = oDecryptor.TransformFinalBlock(arrCipher, 0, arrCipher.Length);
                    return Encoding.UTF8.GetString(arrPlain);
                }
            }
        }
    }
}
