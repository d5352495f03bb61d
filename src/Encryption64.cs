/*
 * Encrypts and decrypts strings with DES, deriving both key and IV from a text key. CheckKey
 * forces the key to exactly 8 characters, HashKey takes the first 8 bytes of its SHA-1 hash, and
 * the cipher bytes travel as Base64. Encrypt and Decrypt must apply this same derivation for a
 * round trip to work.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace Telbebex.Pc2Pos
{
    internal static class Encryption64
    {
        /// <summary>
        /// Supplies padding characters for keys shorter than 8, so it must hold at least 8
        /// characters.
        /// </summary>
        private const string DEFAULT_KEY = "PLACEHOLDER_DEFAULT_KEY";
        
        internal static string Encrypt(string stringToEncrypt, string key)
       {
          DESCryptoServiceProvider des = new DESCryptoServiceProvider();
          string output = string.Empty;

          // Only the first 8 characters of key matter, so keys that share them produce the same
          // ciphertext; a null key throws here.
          CheckKey(ref key);

          // DES KeySize is 64 bits, so both calls request 8 bytes, and Key and IV receive
          // identical bytes.
          des.Key = HashKey(key, des.KeySize / 8);
          des.IV = HashKey(key, des.KeySize / 8);

          byte[] inputByteArray = Encoding.UTF8.GetBytes(stringToEncrypt);
          using (MemoryStream ms = new MemoryStream())
             {
                using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(),
                CryptoStreamMode.Write))
                {
                   cs.Write(inputByteArray, 0, inputByteArray.Length);
                   // With the default PKCS7 padding, a 5-byte input becomes one 8-byte block (12
                   // Base64 characters). An 8-byte input gains a full extra block, giving 16 bytes
                   // and 24 characters.
                   cs.FlushFinalBlock();
                }
                
                output = Convert.ToBase64String(ms.ToArray());
          }
          return output;
       }
        internal static int DecryptInt(string toDecrypt, string key)
        {
            // Decrypt returns null on failure, so int.Parse then throws ArgumentNullException;
            // text that is not a number throws FormatException.
            return int.Parse(Decrypt(toDecrypt, key));
        }
      
        internal static string Decrypt(string stringToDecrypt, string key)
       {
          try
          {
              // Restores '+' characters that became spaces, as happens when Base64 text goes
              // through URL form decoding; valid Base64 never contains spaces.
              stringToDecrypt = stringToDecrypt.Replace(" ", "+");
              DESCryptoServiceProvider des = new DESCryptoServiceProvider();
              MemoryStream ms = new MemoryStream();
              CheckKey(ref key);
              des.Key = HashKey(key, des.KeySize / 8);
              des.IV = HashKey(key, des.KeySize / 8);
              byte[] inputByteArray = Convert.FromBase64String(stringToDecrypt);
              using (CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(),
              CryptoStreamMode.Write))
              {
                  cs.Write(inputByteArray, 0, inputByteArray.Length);
                  cs.FlushFinalBlock();

                  return Encoding.UTF8.GetString(ms.ToArray());
              }
          }
          catch (Exception)
          {
              return null;
          }
       }
      
        private static void CheckKey(ref string keyToCheck)
       {
          // Example: "abc" keeps its 3 characters and gains the DEFAULT_KEY characters at indexes
          // 3 through 7, while a 12-character key keeps only its first 8.
          keyToCheck = keyToCheck.Length > 8 ? keyToCheck.Substring(0, 8) : keyToCheck;
          if (keyToCheck.Length < 8)
          {
              for (int i = keyToCheck.Length; i < 8; i++)
              {
                  keyToCheck += DEFAULT_KEY[i];
              }
          }
       }
      
        private static byte[] HashKey(string key, int length)
       {
          SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();
          byte[] keyBytes = Encoding.UTF8.GetBytes(key);
          byte[] hash = sha.ComputeHash(keyBytes);
          // length must not exceed the 20-byte SHA-1 hash, or Array.Copy throws.
          byte[] truncateHash = new byte[length];

          Array.Copy(hash, 0, truncateHash, 0, length);

          return truncateHash;
       }
    }
}
