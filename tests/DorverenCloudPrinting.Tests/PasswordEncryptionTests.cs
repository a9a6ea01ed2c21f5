/*
 * Checks that a password survives encryption and decryption, and that the Twofish block cipher in
 * the same namespace encrypts one block to a known 256-bit-key vector and decrypts it back.
 */
using Adapter4Erp.impl.util.encryption;
using Xunit;

namespace DorverenCloudPrinting.Tests
{
    public class PasswordEncryptionTests
    {
        [Fact]
        public void PasswordsComeBackFromTheirEncryptedForm()
        {
            string encrypted = PasswordEncryption.getEncryptionPassword("pässwörd with more than sixteen bytes");
            // A password with non-ASCII letters and more than 16 bytes encrypts to 96 characters
            // of text; the test fixes that length.
            Assert.Equal(96, encrypted.Length);
            Assert.Equal("pässwörd with more than sixteen bytes", PasswordEncryption.getDecryptedPasswords(encrypted));
        }

        [Fact]
        public void TheCipherIsStandardTwofish()
        {
            // Twofish paper, 256-bit key test vector: zero key and zero block
            object key = Twofish_Algorithm.makeKey(new sbyte[32]);
            sbyte[] cipher = Twofish_Algorithm.blockEncrypt(new sbyte[16], 0, key);
            Assert.Equal("57FF739D4DC92C1BD7FC01700CC8216F", HexString.byteArray2HexString(cipher));
            // Decrypting with the same key object restores the original block.
            Assert.Equal(new sbyte[16], Twofish_Algorithm.blockDecrypt(cipher, 0, key));
        }
    }
}
