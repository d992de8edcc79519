/*
 * Derives a 32-bit int or a Base64 string from the MD5 digest of a string's UTF-8 bytes, with both
 * methods sharing one static MD5 instance.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace PELRILOR.Base
{
    public static class HashingHelper
    {
        public static int StringToInt32(string text)
        {
            byte[] hashed = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(text));
            return BitConverter.ToInt32(hashed, 0);
        }

        public static string StringToVariableLengthHash(string text, int length)
        {
            byte[] hashed = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(text));
            // Keeps a multiple of 3 bytes so the Base64 has no padding: length 8 gives (4+2)/3*3 =
            // 6 bytes and 8 characters, and at most the 16 digest bytes are taken.
            var truncated_hashed = hashed.Take((length / 2 + 2) / 3 * 3).ToArray();
            return System.Convert.ToBase64String(truncated_hashed);
        }

        static MD5 md5Hasher = MD5.Create();
    }
}
