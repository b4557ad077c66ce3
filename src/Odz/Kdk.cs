using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Odz
{
    public static class Kdk
    {
        /// <summary>
        /// Returns 32 uppercase hex characters. The text is encoded as ASCII before hashing, so
        /// both sides must use the same encoding for hashes to match. Null text throws.
        /// </summary>
        public static string q8X(this string text)
        {
            string resultHash = null;
            using (var md5 = MD5.Create())
            {
                byte[] arr = Encoding.ASCII.GetBytes(text);
                byte[] arrHashValue = md5.ComputeHash(arr);
                StringBuilder strBufferHashValue = new StringBuilder();

                foreach (byte item in arrHashValue)
                {
                    strBufferHashValue.Append(item.ToString("X2"));
                }
                resultHash = strBufferHashValue.ToString();
            }

            if(resultHash == null)
            {
                throw new Exception("MD5 did not convert as expected");
            }

            return resultHash;
        }

        public static bool D84(this string text)
        {
            return string.IsNullOrEmpty(text);
        }
    }
}
