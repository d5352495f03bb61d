/*
 * Supplies public Encrypt and Decrypt helpers that hand text to Encryption64. The key comes from
 * the host's "EncryptionKey" app setting, or from the _Key constant when that setting is absent.
 * Any exceptions are rethrown unchanged.
 */
using System.Configuration;
using System.Web;

namespace Telbebex.Pc2Pos.Encryption
{
   public static class MethodExtensions
   {
       public const string _Key = "PLACEHOLDER_ENCRYPTION_KEY";

       /// <summary>
       /// The host's app.config EncryptionKey, else the built-in _Key.
       /// </summary>
       private static string Key
       {
           get { return ConfigurationManager.AppSettings["EncryptionKey"] ?? _Key; }
       }

       /// <summary>
       /// data is converted with ToString before encryption, so a null data throws
       /// NullReferenceException; the result is Base64 text.
       /// </summary>
       public static string Encrypt(object data)
       {
           try
           {
               return Encryption64.Encrypt(data.ToString(), Key);

           }
           catch
           {
               throw;
           }
       }

       /// <summary>
       /// Failures inside Encryption64.Decrypt come back as null rather than as an exception, so
       /// callers must check for null.
       /// </summary>
       public static string Decrypt(string data)
       {
           try
           {
               return Encryption64.Decrypt(data, Key);

           }
           catch
           {
               throw;
           }
       }
    }

}
