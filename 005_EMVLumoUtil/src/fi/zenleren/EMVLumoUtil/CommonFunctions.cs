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

        /// <summary>
        /// Reads text entries of a tag (tagSize characters), a decimal length (lengthSize digits) and
        /// the value, e.g. "X780" + "12" + twelve characters. Line breaks between entries are
        /// skipped; only tags that start with prefix are kept.
        /// </summary>
        public static SortedList TLVTags(string data, string prefix, int lengthSize, int tagSize)
        {
            SortedList tags = new SortedList();
            int pos = 0;
            while (pos < data.Length)
            {
                if (char.IsWhiteSpace(data[pos])) { pos++; continue; }
                string tag = data.Substring(pos, tagSize);
                int length = Convert.ToInt32(data.Substring(pos + tagSize, lengthSize));
                if (tag.StartsWith(prefix))
                    tags[tag] = data.Substring(pos + tagSize + lengthSize, length);
                pos += tagSize + lengthSize + length;
            }
            return tags;
        }

        /// <summary>The entries of a parameter file's line: 4-character tags (PX01...) with 4-digit lengths.</summary>
        public static SortedList PresentFieldValues(string line)
        {
            return TLVTags(line, string.Empty, 4, 4);
        }

        /// <summary>
        /// The value of a tag in hex TLV text whose tags are as long as the one asked for and whose
        /// length is one hex byte counting value bytes, e.g. "80" or "AQ01"; empty when absent.
        /// </summary>
        public static string BerTLVTag(string tag, string data)
        {
            int pos = 0;
            while (pos + tag.Length + 2 <= data.Length)
            {
                int length = Convert.ToInt32(data.Substring(pos + tag.Length, 2), 16) * 2;
                if (data.Substring(pos, tag.Length) == tag)
                    return data.Substring(pos + tag.Length + 2, length);
                pos += tag.Length + 2 + length;
            }
            return string.Empty;
        }

        /// <summary>BER-TLV in hex ("8A023030") as a list of tag to value, both hex.</summary>
        public static SortedList BerTLVTags(string data)
        {
            SortedList tags = new SortedList();
            int pos = 0;
            while (pos + 4 <= data.Length)
            {
                int tagLength = (Convert.ToByte(data.Substring(pos, 2), 16) & 0x1F) == 0x1F ? 4 : 2;
                string tag = data.Substring(pos, tagLength);
                pos += tagLength;
                int length = Convert.ToByte(data.Substring(pos, 2), 16);
                pos += 2;
                if (length > 0x80)
                {
                    int size = length - 0x80;
                    length = Convert.ToInt32(data.Substring(pos, size * 2), 16);
                    pos += size * 2;
                }
                tags[tag] = data.Substring(pos, length * 2);
                pos += length * 2;
            }
            return tags;
        }

        /// <summary>"414243" gives "ABC".</summary>
        public static string HexCharToString(string hex)
        {
            return new string(Array.ConvertAll(HexStringToByteArray(hex), b => (char)b));
        }
    }
}
