// Replacement for the maker's VeldaNix.LibCs BinConvert, BinUtils, StrUtils and MD5 helpers.
using System;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Bytes to upper-case hexadecimal, e.g. "62000000".
    /// </summary>
    public static class BinConvert
    {
        public static string ToHex(byte value)
        {
            return value.ToString("X2");
        }

        public static string ToHex(byte[] buffer)
        {
            return ToHex(buffer, 0, (buffer == null) ? 0 : buffer.Length);
        }

        public static string ToHex(byte[] buffer, int length)
        {
            return ToHex(buffer, 0, length);
        }

        public static string ToHex(byte[] buffer, uint length)
        {
            return ToHex(buffer, 0, (int)Math.Min(length, int.MaxValue));
        }

        /// <summary>
        /// The range is clipped to the buffer, so a length past its end gives the bytes there are.
        /// </summary>
        public static string ToHex(byte[] buffer, int offset, int length)
        {
            if (buffer == null)
                return "";
            StringBuilder sb = new StringBuilder();
            for (int i = Math.Max(offset, 0); i < Math.Min(offset + length, buffer.Length); i++)
                sb.Append(buffer[i].ToString("X2"));
            return sb.ToString();
        }
    }

    public static class BinUtils
    {
        /// <summary>
        /// Copies length bytes from offset; a length of 0 or less copies up to the end. Null when the
        /// buffer is null or the offset lies past its end.
        /// </summary>
        public static byte[] Copy(byte[] buffer, int offset, int length)
        {
            if (buffer == null || offset < 0 || offset > buffer.Length)
                return null;
            if (length <= 0 || offset + length > buffer.Length)
                length = buffer.Length - offset;
            byte[] result = new byte[length];
            Array.Copy(buffer, offset, result, 0, length);
            return result;
        }
    }

    public static class StrUtils
    {
        /// <summary>
        /// Base64 with the URL-safe alphabet ('-', '_') and no '=' padding.
        /// </summary>
        public static string Base64UrlEncode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    public static class MD5
    {
        public static byte[] Hash(byte[] data)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                return md5.ComputeHash(data);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string.
        /// </summary>
        public static byte[] Hash(string data)
        {
            return Hash(Encoding.UTF8.GetBytes(data));
        }
    }
}
