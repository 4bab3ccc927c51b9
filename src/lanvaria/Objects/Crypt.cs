using System;
using System.Security.Cryptography;
using System.Text;

namespace lanvaria.Objects
{
    public static class Crypt
    {
        public static string ToUrlEncodeUTF8(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        public static string FromUrlEncodeUTF8(string value)
        {
            // '+' becomes a space first, as in form encoding, so "a+b" gives "a b";
            // ToUrlEncodeUTF8 writes '+' as %2B.
            return Uri.UnescapeDataString((value ?? "").Replace('+', ' '));
        }

        /// <summary>MD5 digest as hex.</summary>
        public static string GetMD5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Always 32 lowercase hex characters.
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLower();
            }
        }

        /// <summary>Base64 of the text's UTF-8 bytes.</summary>
        public static string ToB64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        public static string FromB64(string b64)
        {
            // Null gives ""; invalid Base64 throws FormatException.
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64 ?? ""));
        }
    }
}
