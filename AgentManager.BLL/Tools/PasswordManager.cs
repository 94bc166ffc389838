/*
 * Encrypts and decrypts password strings with AES and authenticates them with HMAC-SHA256, using
 * two Base64 keys read once from application settings. Encrypt emits three Base64 parts joined by
 * colons: the tag, a fresh random IV and the ciphertext, where the tag covers the IV followed by
 * the ciphertext. Decrypt splits that format, recomputes the tag and compares it before
 * decrypting, so an altered string throws rather than yielding wrong text.
 */
using AgentManager.BLL.EventAggregator;
using Serilog;
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AgentManager.BLL.Tools
{
    public static class PasswordManager
    {
        /// <summary>
        /// Both keys are read in the static initializer, so a changed setting takes effect only
        /// after a restart; the AES key must decode to 16, 24 or 32 bytes or CreateEncryptor
        /// throws.
        /// </summary>
        static string key = ConfigurationManager.AppSettings["PasswordManagerKey"] ?? "<BASE64_AES_KEY>";
        static string macKey = ConfigurationManager.AppSettings["PasswordManagerMacKey"] ?? "<BASE64_HMAC_KEY>";

        public static string Encrypt(string password)
        {
            ICryptoTransform encryptor = null;
            byte[] keyBin = B64Decode(key);
            byte[] macKeyBin = B64Decode(macKey);
            using (var aes = new RijndaelManaged())
            {
                // A new random IV on each call makes two encryptions of the same password differ;
                // it travels in the output so Decrypt can rebuild the cipher. With the default CBC
                // mode and PKCS7 padding, a 5-byte password becomes one 16-byte block.
                aes.GenerateIV();
                encryptor = aes.CreateEncryptor(keyBin, aes.IV);
                byte[] plaintext = new UTF8Encoding().GetBytes(password);
                byte[] pass = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
                byte[] hmac = ComputeMAC(ConcatBytes(aes.IV, pass), macKeyBin);
                return B64Encode(hmac) + ":" + B64Encode(aes.IV) + ":" + B64Encode(pass);
            }
        }

        public static string Decrypt(string password)
        {
            ICryptoTransform decryptor = null;
            byte[] keyBin = B64Decode(key);
            byte[] macKeyBin = B64Decode(macKey);
            // Fewer than three parts makes the indexing below throw IndexOutOfRangeException; any
            // parts after the third are ignored.
            string[] split = password.Split(new char[] { ':' });
            byte[] hmac = B64Decode(split[0]);
            byte[] iv = B64Decode(split[1]);
            byte[] pass = B64Decode(split[2]);
            byte[] expectedHmac = ComputeMAC(ConcatBytes(iv, pass), macKeyBin);
            // The tag is checked first, so a mismatch, including a tag of the wrong length, throws
            // before the AES key is used.
            if (!EqualBytes(hmac, expectedHmac)) throw new Exception("Unable to decrypt password");
            using (var aes = new RijndaelManaged())
            {
                decryptor = aes.CreateDecryptor(keyBin, iv);
            }
            byte[] plaintext = decryptor.TransformFinalBlock(pass, 0, pass.Length);
            return new UTF8Encoding().GetString(plaintext);
        }

        static private bool EqualBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static byte[] ComputeMAC(byte[] msgBytes, byte[] keyBytes)
        {
            // Produces a 32-byte tag, which B64Encode turns into 44 characters.
            using (var hmac = new HMACSHA256())
            {
                hmac.Key = keyBytes;
                return hmac.ComputeHash(msgBytes);
            }
        }

        private static byte[] ConcatBytes(byte[] a, byte[] b)
        {
            using (var ms = new MemoryStream())
            {
                ms.SetLength(0);
                ms.Write(a, 0, a.Length);
                ms.Write(b, 0, b.Length);
                return ms.ToArray();
            }
        }

        public static byte[] B64Decode(string b64Str)
        {
            var utf8 = new UTF8Encoding();
            byte[] decbuff = utf8.GetBytes(b64Str);
            // Invalid Base64 input throws a FormatException here.
            return new FromBase64Transform().TransformFinalBlock(decbuff, 0, decbuff.Length);
        }

        public static string B64Encode(byte[] bytes)
        {
            int inputBlockSize = new ToBase64Transform().InputBlockSize;
            string holdToBase64 = "";
            // ToBase64Transform takes 3-byte blocks, so the input is encoded 3 bytes at a time and
            // the pieces are appended. Only the last, shorter block gets '=' padding, which keeps
            // the result equal to standard Base64. Example: a 16-byte IV gives five 4-character
            // pieces plus one for the final byte, 24 characters ending in "==". An empty array
            // gives an empty string.
            for (int i = 0; i <= bytes.Length - 1; i += inputBlockSize)
            {
                int currSize = Math.Min(inputBlockSize, bytes.Length - i);
                byte[] outArray = new ToBase64Transform().TransformFinalBlock(bytes, i, currSize);
                holdToBase64 += new UTF8Encoding().GetString(outArray);
            }
            return holdToBase64;
        }
    }
}
