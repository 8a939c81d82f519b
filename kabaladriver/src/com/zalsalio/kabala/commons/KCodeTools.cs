/*
 * Both directions use the same fixed key and IV with DES in the provider's default mode and
 * padding, so decrypt undoes encrypt. Text is converted to and from bytes as UTF-8, and null input
 * is treated like empty.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// DES then Base64, used for the login data kept in the user's settings file. An empty text
    /// stays empty both ways.
    /// </summary>
    public class KCodeTools
    {
        private static readonly byte[] desKey = Encoding.ASCII.GetBytes("kabalakd");
        private static readonly byte[] desIV = Encoding.ASCII.GetBytes("kd201908");

        public static string desbase64Encrypt(string plain)
        {
            if (plain == null || plain.Length == 0)
            {
                return "";
            }
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            using (ICryptoTransform encryptor = des.CreateEncryptor(desKey, desIV))
            {
                byte[] data = Encoding.UTF8.GetBytes(plain);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string desbase64Decrypt(string cipher)
        {
            if (cipher == null || cipher.Length == 0)
            {
                return "";
            }
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            using (ICryptoTransform decryptor = des.CreateDecryptor(desKey, desIV))
            {
                // Input that is not valid Base64 throws FormatException here. Bytes that do not
                // decrypt with intact padding throw CryptographicException from
                // TransformFinalBlock. Neither exception is caught.
                byte[] data = Convert.FromBase64String(cipher);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
