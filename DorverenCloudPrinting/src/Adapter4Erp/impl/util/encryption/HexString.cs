/*
 * Converts between hex text and signed byte arrays for the encryption code: hex pairs decode to
 * sbytes, and sbytes encode to uppercase hex digits. Decoding returns null on odd length or on any
 * non-hex character instead of throwing.
 */
using System;
using System.Text;

namespace Adapter4Erp.impl.util.encryption
{
    public class HexString
    {
        private static readonly char[] HEX_DIGITS = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        private static readonly string HEX_DIGITS_STR = "0123456789ABCDEF";

        /// <summary>
        /// Uppercasing first lets lowercase digits through. Each pair gives hi*16+lo, so "7F" gives
        /// 127, and "FF" gives 255, which wraps to -1 as an sbyte.
        /// </summary>
        public static sbyte[] hexString2ByteArray(string hexString)
        {
            if (hexString.Length % 2 != 0)
            {
                return null;
            }
            hexString = hexString.ToUpper();
            int nrOfbytes = hexString.Length / 2;
            sbyte[] retBarray = new sbyte[nrOfbytes];
            int i = 0;
            int idx = 0;
            for (i = 0, idx = 0; i < nrOfbytes; i++)
            {
                sbyte hi4 = indexInHexString(hexString[idx++]);
                sbyte lo4 = indexInHexString(hexString[idx++]);

                if (hi4 < 0 || lo4 < 0)
                {
                    return null;
                }

                retBarray[i] = (sbyte)((hi4 * 16) + lo4);
            }
            return retBarray;
        }

        /// <summary>
        /// toByteArray yields the ASCII codes of the hex digits, which UTF-8 decoding turns into a
        /// string twice as long as ba.
        /// </summary>
        public static string byteArray2HexString(sbyte[] ba)
        {
            sbyte[] tmpSbyte = toByteArray(ba, 0, ba.Length);
            return Encoding.UTF8.GetString(sbyteArray2byteArray(tmpSbyte));
        }

        public static byte[] sbyteArray2byteArray(sbyte[] sbyteArray)
        {
            byte[] retArray = new byte[sbyteArray.Length];
            for (int i = 0; i < sbyteArray.Length; i++)
            {
                retArray[i] = (byte) sbyteArray[i];
            }

            return retArray;
        }

        public static sbyte[] byteArray2sbyteArray(byte[] byteArray)
        {
            sbyte[] retArray = new sbyte[byteArray.Length];
            for (int i = 0; i < byteArray.Length; i++)
            {
                retArray[i] = (sbyte)byteArray[i];
            }

            return retArray;
        }

        public static sbyte[] byteArray2HexByteArray(sbyte[] ba)
        {
            return toByteArray(ba, 0, ba.Length);
        }

        private static sbyte[] toByteArray(sbyte[] ba, int offset, int length)
        {
            // Two output digits per input byte, high nibble first.
            sbyte[] buf = new sbyte[length * 2];
            int j = 0;
            for (int i = offset; i < offset + length; )
            {
                int tmp = ba[i++];
                // The unsigned shift and the mask pick out the high nibble of the sign-extended
                // value. For -1, 0xFFFFFFFF shifts to 0x0FFFFFFF and masks to 15, so -1 encodes as
                // "FF".
                buf[j++] = (sbyte)HEX_DIGITS[(shiftRightZeroFill(tmp, 4) & 0xf)];
                buf[j++] = (sbyte)HEX_DIGITS[tmp & 0xf];
            }
            return buf;
        }

        private static int shiftRightZeroFill(int input, int shift)
        {
            uint work = (uint)input;
            work >>= shift;
            return (int)work;
        }

        /// <summary>
        /// Linear search over the uppercase digits; returns -1 for anything else, including
        /// lowercase letters.
        /// </summary>
        private static sbyte indexInHexString(char c)
        {
            /*
                * Finds the index in the hex string to the
                * character c, if it exists
                */
            for (sbyte i = 0; i < 16; i++)
            {
                if (HEX_DIGITS_STR[i] == c)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
