using System;
using System.Collections;

namespace fi.zenleren.EMVLumoUtil
{
    public static class CommonFunctions
    {
        /// <summary>
        /// Splits a list of TLVs (4-byte tag, 4-byte big-endian length, value) into a table whose
        /// keys are the tags as "00-00-00-0A" and whose values are the value bytes.
        /// </summary>
        public static Hashtable TLVTags(byte[] data)
        {
            Hashtable tags = new Hashtable();
            int pos = 0;
            while (pos + 8 <= data.Length)
            {
                int length = (data[pos + 4] << 24) | (data[pos + 5] << 16) | (data[pos + 6] << 8) | data[pos + 7];
                if (length < 0 || pos + 8 + length > data.Length)
                    throw new ArgumentException("TLV length exceeds data");
                byte[] value = new byte[length];
                Array.Copy(data, pos + 8, value, 0, length);
                tags[BitConverter.ToString(data, pos, 4)] = value;
                pos += 8 + length;
            }
            return tags;
        }

        public static bool StringContains(string text, string part)
        {
            return text != null && text.IndexOf(part, StringComparison.Ordinal) >= 0;
        }

        public static string[] StringSplit(string text, params char[] separators)
        {
            return text.Split(separators, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>"A000000003" gives the bytes A0 00 00 00 03.</summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>The value of the two ASCII hex digits at buffer[offset] and buffer[offset + 1].</summary>
        public static char HexPairToChar(byte[] buffer, int offset)
        {
            return (char)Convert.ToByte(new string(new char[] { (char)buffer[offset], (char)buffer[offset + 1] }), 16);
        }
    }
}
