/*
 * Encrypts and decrypts data with Twofish under a 64-character hex key, turning byte or UTF-8
 * string input into uppercase hex text and back. Input is cut into 16-byte blocks, with the last
 * one zero-padded. Each block is run through the cipher sixteen times in a row on its own, and no
 * value is carried from one block to the next. Every public method first checks the key length and
 * builds a session key, then moves blocks in and out through blockCopy, while HexString converts
 * between hex text and the signed byte arrays the cipher works on.
 */
using System;
using System.Linq;
using System.Text;

namespace Adapter4Erp.impl.util.encryption
{
    public class BlockEncryption
    {
        private static Twofish_Algorithm tfalg = new Twofish_Algorithm();

        public const int BLOCKSIZE = 16;
        /// <summary>
        /// A 64-character hex key decodes to 32 bytes of key material.
        /// </summary>
        public const int HEX_STRING_KEY_LENGTH = 64;
        /// <summary>
        /// Number of cipher passes applied to each block; encryption and decryption must use the
        /// same count for data to round-trip.
        /// </summary>
        private const int NUMBERLOOPS = 16;

        /// <summary>
        /// Returns null when the key is not exactly 64 characters or when makeKey rejects it with
        /// an ArgumentException. Otherwise it returns hex text twice as long as the padded
        /// ciphertext.
        /// </summary>
        public static string Encrypt(sbyte[] plainByteArray, string hexKey)
        {
            if (hexKey.Length != HEX_STRING_KEY_LENGTH)
            {
                return null;
            }

            object sessionKey;
            try
            {
                sessionKey = Twofish_Algorithm.makeKey(HexString.hexString2ByteArray(hexKey));
            }
            catch (ArgumentException)
            {
                return null;
            }

            int length = plainByteArray.Length;
            sbyte[] inBlock = new sbyte[BLOCKSIZE];
            sbyte[] outBlock = new sbyte[BLOCKSIZE];
            // Rounds the block count up and always yields at least one block. For example, 20
            // bytes give 19/16+1 = 2 blocks, and 0 bytes give -1/16+1 = 1 block of zeros, because
            // C# integer division truncates toward zero.
            int numberOfBlocks = (length - 1) / BLOCKSIZE + 1;
            sbyte[] cipheredBlocks = new sbyte[numberOfBlocks * BLOCKSIZE];

            for (int block = 0; block < numberOfBlocks; block++)
            {
                blockCopy(inBlock, plainByteArray, block, 0);
                // Each pass encrypts inBlock and copies the result back into it, so after the loop
                // outBlock holds the block encrypted sixteen times.
                for (int num = 0; num < NUMBERLOOPS; num++)
                {
                    outBlock = Twofish_Algorithm.blockEncrypt(inBlock, 0, sessionKey);
                    blockCopy(inBlock, outBlock, 0, 0);
                }

                // Direction 1 writes the finished block at offset block*16 of the output.
                blockCopy(cipheredBlocks, outBlock, block, 1);
            }

            return HexString.byteArray2HexString(cipheredBlocks);
        }

        /// <summary>
        /// Encrypts a plainText String with a hex key.
        /// </summary>
        /// <param name="plainString"> plainText String to be encrypted.</param>
        /// <param name="hexKey"> encryption key. Must be of length == HEX_STRING_KEY_LENGTH.</param>
        /// <returns> String containing the ciphered hexadecimal coded string. 
        /// The Length of the return value depends on the length of plainString.
        /// </returns>
        public static string Encrypt(string plainString, string hexKey)
        {
            sbyte[] sbyteBA = HexString.byteArray2sbyteArray(Encoding.UTF8.GetBytes(plainString));
            // The text is UTF-8 encoded before the key check. A wrong key length then yields an
            // empty string here, while a key rejected by makeKey still yields null.
            if (hexKey.Length != HEX_STRING_KEY_LENGTH)
            {
                return string.Empty;
            }

            Object sessionKey;
            try
            {
                sessionKey = Twofish_Algorithm.makeKey(HexString.hexString2ByteArray(hexKey));
            }
            catch (ArgumentException)
            {
                return null;
            }

            int length = sbyteBA.Length;
            sbyte[] inBlock = new sbyte[BLOCKSIZE];
            sbyte[] outBlock = new sbyte[BLOCKSIZE];
            int numberOfBlocks = (length - 1) / BLOCKSIZE + 1;
            sbyte[] cipheredBlocks = new sbyte[numberOfBlocks * BLOCKSIZE];

            for (int block = 0; block < numberOfBlocks; block++)
            {
                blockCopy(inBlock, sbyteBA, block, 0);
                for (int num = 0; num < NUMBERLOOPS; num++)
                {
                    outBlock = Twofish_Algorithm.blockEncrypt(inBlock, 0, sessionKey);
                    blockCopy(inBlock, outBlock, 0, 0);
                }

                blockCopy(cipheredBlocks, outBlock, block, 1);
            }

            return HexString.byteArray2HexString(cipheredBlocks);
        }

        /// <summary>
        /// Decrypts a hexcoded String with a given key.
        /// </summary>
        /// <param name="cipheredHexString"> hexCoded String to be decrypted. Must only contain (0-9|a-f|A-F) !</param>
        /// <param name="hexKey"> decryption key. Must be of length == HEX_STRING_KEY_LENGTH.</param>
        /// <returns> plainText String.</returns>
        public static string DecryptToString(string cipheredHexString, string hexKey)
        {
            if (hexKey.Length != HEX_STRING_KEY_LENGTH)
            {
                return null;
            }

            object sessionKey;
            try
            {
                sessionKey = Twofish_Algorithm.makeKey(HexString.hexString2ByteArray(hexKey));
            }
            catch (ArgumentException)
            {
                return null;
            }

            // The output buffer has the same length as the decoded ciphertext. Because blockCopy
            // writes whole 16-byte blocks, the input must decode to a multiple of 16 bytes, as
            // Encrypt output does.
            sbyte[] cipheredBlocks = HexString.hexString2ByteArray(cipheredHexString);
            int length = cipheredBlocks.Length;
            sbyte[] plainSByteArray = new sbyte[length];
            sbyte[] outBlock = new sbyte[BLOCKSIZE];
            sbyte[] inBlock = new sbyte[BLOCKSIZE];

            int nrOfBlocks = (length - 1) / BLOCKSIZE + 1;
            for (int blockCount = 0; blockCount < nrOfBlocks; blockCount++)
            {
                blockCopy(inBlock, cipheredBlocks, blockCount, 0);
                // Sixteen successive blockDecrypt calls undo the sixteen encryption passes.
                for (int num = 0; num < NUMBERLOOPS; num++)
                {
                    outBlock = Twofish_Algorithm.blockDecrypt(inBlock, 0, sessionKey);
                    blockCopy(inBlock, outBlock, 0, 0);
                }

                blockCopy(plainSByteArray, outBlock, blockCount, 1);
            }

            byte[] retBA = HexString.sbyteArray2byteArray(plainSByteArray);
            // The text ends at the first zero byte, which drops the padding Encrypt added; any
            // bytes after a zero inside the original text are dropped as well.
            int realLength = 0;
            for (; realLength < retBA.Length; realLength++)
            {
                if (retBA[realLength] == 0)
                {
                    break;
                }
            }

            string retString = new string(Encoding.UTF8.GetChars(retBA, 0, realLength));
            return retString.Trim();
        }

        /// <summary>
        /// Decrypts like DecryptToString but returns the raw bytes with the zero padding kept, so
        /// the result is as long as the ciphertext. Returns null on a bad key.
        /// </summary>
        public static sbyte[] DecryptToByteArray(string cipheredHexString, string hexKey)
        {
            if (hexKey.Length != HEX_STRING_KEY_LENGTH)
            {
                return null;
            }

            object sessionKey;
            try
            {
                sessionKey = Twofish_Algorithm.makeKey(HexString.hexString2ByteArray(hexKey));
            }
            catch (ArgumentException)
            {
                return null;
            }

            sbyte[] cipheredBlocks = HexString.hexString2ByteArray(cipheredHexString);
            int length = cipheredBlocks.Length;
            sbyte[] plainSByteArray = new sbyte[length];
            sbyte[] outBlock = new sbyte[BLOCKSIZE];
            sbyte[] inBlock = new sbyte[BLOCKSIZE];

            int nrOfBlocks = (length - 1) / BLOCKSIZE + 1;
            for (int blockCount = 0; blockCount < nrOfBlocks; blockCount++)
            {
                blockCopy(inBlock, cipheredBlocks, blockCount, 0);
                for (int num = 0; num < NUMBERLOOPS; num++)
                {
                    outBlock = Twofish_Algorithm.blockDecrypt(inBlock, 0, sessionKey);
                    blockCopy(inBlock, outBlock, 0, 0);
                }

                blockCopy(plainSByteArray, outBlock, blockCount, 1);
            }

            return plainSByteArray;
        }

        /// <summary>
        /// Compares by reinterpreting each sbyte as a byte, so (sbyte)-1 matches 255; arrays of
        /// different length are never equal.
        /// </summary>
        public static bool areEqual(byte[] a, sbyte[] b)
        {
            int length = a.Length;
            if (length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < length; i++)
            {
                if (a[i] != (byte)b[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Direction 0 copies block blockToCopy of from into to[0..16), and any other value copies
        /// from into to starting at blockToCopy*16. Positions beyond the available data are
        /// zero-filled.
        /// </summary>
        private static void blockCopy(sbyte[] to, sbyte[] from, int blockToCopy, int direction)
        {
            int nrOfBlocks = (from.Length - 1) / BLOCKSIZE + 1;
            int fromLengthModulo16 = from.Length % BLOCKSIZE;
            // The count to copy is 16 for every block before the last. For the last block it is
            // the remainder of from.Length, for example 4 for a 20-byte array.
            if ((blockToCopy + 1) == nrOfBlocks)
            {
                // A zero remainder means the last block is full, except for an empty array, where
                // nothing is copied and the block becomes all zeros.
                if (fromLengthModulo16 == 0 && from.Length != 0)
                {
                    fromLengthModulo16 = BLOCKSIZE;
                }
            }
            else
            {
                fromLengthModulo16 = BLOCKSIZE;
            }
            if (direction == 0)
            {
                for (int i = 0; i < fromLengthModulo16; i++)
                {
                    to[i] = from[blockToCopy * BLOCKSIZE + i];
                }

                for (int i = fromLengthModulo16; i < BLOCKSIZE; i++)
                {
                    to[i] = 0;
                }
            }
            else
            {
                // For a 16-byte from, the count is 16 whatever blockToCopy is, so a whole block is
                // written.
                for (int i = 0; i < fromLengthModulo16; i++)
                {
                    to[blockToCopy * BLOCKSIZE + i] = from[i];
                }

                for (int i = fromLengthModulo16; i < BLOCKSIZE; i++)
                {
                    to[blockToCopy * BLOCKSIZE + i] = 0;
                }
            }
        }
    }
}
