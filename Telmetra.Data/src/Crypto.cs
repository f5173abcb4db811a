/*
 * Encrypts and decrypts strings with a password. Text becomes UTF-16 bytes. Then a key and an IV
 * are derived from the password with PasswordDeriveBytes and a fixed 13-byte salt. The bytes are
 * run through Rijndael and the result is Base64-encoded. The public string methods wrap private
 * byte-array overloads, and decryption works only with the same password.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Telmetra.Data
{
    public class Crypto
    {
        public static string Encrypt(string clearText, string Password)
        {
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
            PasswordDeriveBytes pdb2 = new PasswordDeriveBytes(Password,
                new byte[] {0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 
	                0x08, 0x09, 0x0a, 0x0b, 0x0c});
            // The first 32 derived bytes become the 256-bit key and the next 16 become the IV.
            // Decrypt must draw them in the same order to get the same values.
            byte[] encryptedData = Encrypt(clearBytes, 
                     pdb2.GetBytes(32), pdb2.GetBytes(16));
            return Convert.ToBase64String(encryptedData);
        }

        public static string Decrypt(string cipherText, string Password)
        {
            // Null input returns null, and Encrypt has no matching check.
            if (cipherText == null) return null;
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            PasswordDeriveBytes pdb2 = new PasswordDeriveBytes(Password,
                new byte[] {0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 
	                0x08, 0x09, 0x0a, 0x0b, 0x0c});
            byte[] decryptedData = Decrypt(cipherBytes,
                     pdb2.GetBytes(32), pdb2.GetBytes(16));
            // Decodes as UTF-16 to match the Encoding.Unicode used in Encrypt.
            return System.Text.Encoding.Unicode.GetString(decryptedData);
        }    

        private static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();
            Rijndael alg = Rijndael.Create();
            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms,
                alg.CreateEncryptor(), CryptoStreamMode.Write);

            cs.Write(clearData, 0, clearData.Length);
            // Closing the CryptoStream writes the final padded block into ms, so ToArray must come
            // after it.
            cs.Close();

            byte[] encryptedData = ms.ToArray();
            return encryptedData;
        }

        private static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();
            Rijndael alg = Rijndael.Create();
            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms,
                alg.CreateDecryptor(), CryptoStreamMode.Write);

            cs.Write(cipherData, 0, cipherData.Length);
            // With a wrong password the padding check usually throws a CryptographicException
            // here.
            cs.Close();

            byte[] decryptedData = ms.ToArray();
            return decryptedData;
        }
    }
}
