using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Adapter4Erp.impl.util.encryption
{
    /// <summary>
    /// Standard Twofish block cipher (128-bit blocks), handed on to BouncyCastle's TwofishEngine.
    /// </summary>
    public class Twofish_Algorithm
    {
        public const int BLOCK_SIZE = 16;

        /// <summary>Creates the session key object for a 128, 192 or 256 bit key.</summary>
        /// <exception cref="ArgumentException">the key is missing or of an invalid length</exception>
        public static object makeKey(sbyte[] key)
        {
            if (key == null || (key.Length != 16 && key.Length != 24 && key.Length != 32))
            {
                throw new ArgumentException("Invalid Twofish key");
            }
            return new KeyParameter(HexString.sbyteArray2byteArray(key));
        }

        public static sbyte[] blockEncrypt(sbyte[] input, int inOffset, object sessionKey)
        {
            return processBlock(true, input, inOffset, sessionKey);
        }

        public static sbyte[] blockDecrypt(sbyte[] input, int inOffset, object sessionKey)
        {
            return processBlock(false, input, inOffset, sessionKey);
        }

        private static sbyte[] processBlock(bool forEncryption, sbyte[] input, int inOffset, object sessionKey)
        {
            TwofishEngine engine = new TwofishEngine();
            engine.Init(forEncryption, (KeyParameter)sessionKey);
            byte[] output = new byte[BLOCK_SIZE];
            engine.ProcessBlock(HexString.sbyteArray2byteArray(input), inOffset, output, 0);
            return HexString.byteArray2sbyteArray(output);
        }
    }
}
