using Telbebex.Pc2Pos.Encryption;
using System.Web;

namespace Telbebex.Pc2Pos.Encryption
{
   public static class MethodExtensions
   {
       public const string _Key = "PLACEHOLDER_ENCRYPTION_KEY";
       public static string Encrypt(object data)
       {
           try
           {
               return Encryption64.Encrypt(data.ToString(), _Key);

           }
           catch
           {
               throw;
           }
       }

       public static string Decrypt(string data)
       {
           try
           {
               return Encryption64.Decrypt(data, _Key);

           }
           catch
           {
               throw;
           }
       }
    }

}
