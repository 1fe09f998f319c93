/*
 * Computes the MD5 digest of a string's ASCII bytes, returned either as 16 raw bytes or as 32
 * uppercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace DMSHelper
{
    public static class MD5Handler
    {
        public static string GetMD5Hash(string input)
        {
            using MD5 md5 = MD5.Create();
            // Encoding.ASCII turns each non-ASCII character into '?', so "é" and "ü" hash alike.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // "X2" writes each byte as two uppercase hex digits, with a leading zero kept.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public static byte[] GetRawMD5Hash(string input)
        {
            using MD5 md5 = MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            return hash;
        }
    }
}
