/*
 * Byte-level helpers for the terminal protocol. They compute an XOR checksum, pack and unpack
 * decimal digit strings as BCD (two digits per byte, high nibble first), mask card numbers for
 * display, and turn bytes into lowercase hex text. The StringToBCD overloads share one core
 * routine that ORs nibbles into a buffer, so that buffer must start zeroed.
 */
using System;
using System.Text;

namespace Infrastructure
{
    public static class Utility
    {

        /// <summary>
        /// محاسبه کننده لجیتودینال ریداندانسی باری
        /// </summary>
        internal static byte GetLRC(byte[] input)
        {
            byte newLRC = 0x00;
            int msgSize = 0;
            int pos = 0;

            msgSize = input.Length;
            // XORs every byte together. For example, [0x10, 0x20, 0x30] gives 0x00. Empty input
            // gives 0.
            while (msgSize > 0)
            {
                newLRC ^= input[pos++];
                msgSize--;
            }
            return newLRC;
        }

        /// <summary>
        /// Accepts '0'–'9' and uppercase 'A'–'F' only. Lowercase hex or any other character throws.
        /// </summary>
        internal static byte GetDigit(byte b)
        {
            if (b >= '0' && b <= '9')
                return (byte)(b - '0');
            else if (b >= 'A' && b <= 'F')
                return (byte)(10 + (b - 'A'));
            else
                throw new Exception("Invalid Hex String");
        }

        internal static byte[] StringToBCD(string s, bool padLeft)
        {
            // Convert string to its BCD representation
            int length = s.Length;
            // Allocates one byte per two characters, rounding up. "123" needs 2 bytes and becomes
            // 01 23 with padLeft, or 12 30 without it.
            byte[] d = new byte[(length + 1) >> 1];	// Allocates zero fill
            return StringToBCD(s, padLeft, d, 0);
        }

        internal static byte[] StringToBCD(string s, bool padLeft, int outputLen)
        {
            // Convert string to its BCD representation
            int length = s.Length;

            // outputLen is raised to the minimum size needed. The packed bytes are then
            // right-aligned, so "123" with outputLen 4 gives 00 00 01 23.
            if (outputLen < ((length + 1) >> 1))
                outputLen = ((length + 1) >> 1);

            byte[] d = new byte[(length + 1) >> 1];					// Allocates zero fill

            byte[] d2 = new byte[outputLen];				// Allocates zero fill
            d = StringToBCD(s, padLeft, d, 0);

            // Copy the result into the output array (the offset is set when padding left)
            Array.Copy(d, 0, d2, (outputLen - d.Length), d.Length);

            return d2;
        }

        internal static byte[] StringToBCD(string s, bool padLeft, byte[] d, int offset)
        {
            int length = s.Length;

            // An odd-length string with padLeft starts at nibble index 1, leaving the first high
            // nibble zero.
            int pad = (((length & 1) == 1) && padLeft) ? 1 : 0;

            for (int i = pad; i < length + pad; ++i)
                d[offset + (i >> 1)] |= (byte)(GetDigit((byte)s[i - pad])
                    << (((i & 1) == 1) ? 0 : 4));

            return d;
        }


        internal static byte[] StringToBCD2(string s, bool padLeft, byte[] d, int offset)
        {
            int length = s.Length;

            int pad = (((length & 1) == 1) && padLeft) ? 1 : 0;

            for (int i = pad; i < length + pad; ++i)
            {
                int i2 = i >> 1;
                int i3 = offset + i2;
                byte d1 = d[i3];
                byte d2 = GetDigit((byte)s[i - pad]);
                byte d3 = ((i & 1) == 1) ? d2 : (byte)(d2 << 4);
                d[i3] = (byte)(d1 | d3);
            }
            return d;
        }

        /// <summary>
        /// Unpacks len nibbles starting at offset, each shown as '0' plus its value. For example,
        /// 01 23 with len 3 and padLeft gives "123".
        /// </summary>
        internal static string BCDToString(byte[] b, int offset, int len, bool padLeft)
        {
            StringBuilder sb = new StringBuilder(len);

            int pad = (((len & 1) == 1) && padLeft) ? 1 : 0;
            for (int i = pad; i < len + pad; ++i)
            {
                int shift = ((i & 1) == 1) ? 0 : 4;
                char c = (char)(((b[offset + (i >> 1)] >> shift) & 0xF) + '0');
                if (c == 'd')
                    c = '=';
                sb.Append(Char.ToUpper(c));
            }

            return sb.ToString();
        }

        internal static string BCDToString2(byte[] b, int offset, int len, bool padLeft)
        {
            StringBuilder sb = new StringBuilder(len);

            int pad = (((len & 1) == 1) && padLeft) ? 1 : 0;
            for (int i = pad; i < (len + pad); ++i)
            {
                int shift = ((i & 1) == 1) ? 0 : 4;
                char c = (char)(((b[offset + (i >> 1)] >> shift) & 0xF) + '0');
                sb.Append(Char.ToUpper(c));
            }

            return sb.ToString();
        }


        /// <summary>
        /// A 16-character number shows its first 6 and last 4 characters, so 6037991234567890
        /// becomes "603799-**-7890". A 19-character number ending in "000" is treated as 16 digits
        /// plus padding and shows characters 12–15. Any other length is returned unmasked.
        /// </summary>
        public static string GetMasked(this string pan)
        {
            if (pan.Length == 16)
            {
                return pan.Substring(0, 6) + "-**-" + pan.Substring(pan.Length - 4, 4);
            }
            if (pan.Length == 19)
            {

                if (pan.Substring(16, 3) != "000")
                    return pan.Substring(0, 6) + "-**-" + pan.Substring(pan.Length - 4, 4);
                else
                {
                    return pan.Substring(0, 6) + "-**-" + pan.Substring(pan.Length - 7, 4);

                }

            }
            return pan;
        }

        internal static string hexString(this byte[] b)
        {
            StringBuilder hex = new StringBuilder(b.Length * 2);
            for (int i = 0; i < b.Length; i++)
            {
                char c1 = (char)(((b[i] >> 4) & 0xF) + '0');
                char c2 = (char)(((b[i]) & 0xF) + '0');
                // Nibbles 10–15 come out as ':' through '?' after adding '0'. This step moves them
                // to 'A'–'F', and the result is then lowercased, so 0xAB gives "ab".
                c1 = (char)((c1 <= '9') ? c1 : c1 - '9' + 'A' - 1);
                c2 = (char)((c2 <= '9') ? c2 : c2 - '9' + 'A' - 1);
                hex.Append(Char.ToLower(c1));
                hex.Append(Char.ToLower(c2));
            }
            return hex.ToString();
        }

    }
}
