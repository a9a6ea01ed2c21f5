using System;

namespace Adapter4Erp.impl.util.encryption
{
    public class PasswordEncryption
    {
        // 64 hex character are 32 bytes, which is the key length used in Twofish
        private static string mEncryptionKey = "0000000000000000000000000000000000000000000000000000000000000000";

        /// <summary>Encrypts the passed-in password</summary>
        /// <param name="pPlainPassword">plain password to encrypt</param>
        /// <returns>encrypted password</returns>
        /// <exception cref="ArgumentException">password could not be encrypted</exception>
        /// <remarks>Originally focused on ASCII, converted to UTF8 to handle internationally</remarks>
        public static string getEncryptionPassword(string pPlainPassword)
        {
            try
            {
                return BlockEncryption.Encrypt(pPlainPassword, mEncryptionKey);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Password encryption failed", ex);
            }                
        }

        /// <summary>Decrypts the passed-in password</summary>
        /// <param name="pEncryptedPassword">Encrypted password to be decrypted</param>
        /// <returns>decrypted password</returns>
        /// <exception cref="ArgumentException">password could not be decrypted</exception>
        public static string getDecryptedPasswords(string pEncryptedPassword)
        {
            try
            {
                return BlockEncryption.DecryptToString(pEncryptedPassword, mEncryptionKey);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Password decryption failed", ex);
            }                
        }

        public static void Main(string[] argv)
        {
            Console.Out.WriteLine("Password Encryption utility:");
            Console.Out.WriteLine("");

            Console.Out.Write("Insert a plain password: ");
            String plainPW = "";
            String chiffre = "";
            try
            {
                plainPW = Console.ReadLine();
                chiffre = getEncryptionPassword(plainPW);
            }
            catch (System.IO.IOException e)
            {
                Console.WriteLine(e);
            }

            Console.Out.WriteLine("");
            Console.Out.WriteLine("");                
            Console.WriteLine("The encrypted password is: " + chiffre);
            Console.WriteLine("Converted back: \'" + getDecryptedPasswords(chiffre) + "'");
            Console.ReadLine();
        }
    }
}
