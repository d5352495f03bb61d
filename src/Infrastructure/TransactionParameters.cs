/*
 * Gathers the request and response fields of one POS transaction. Each instance is stamped at
 * creation with a fresh Guid and the local time.
 */
using System;

namespace Telbebex.Pc2Pos.Infrastructure
{
   public class TransactionParameters
    {
       public string AuthorizationId { get; set; }

       public string ResponseCode { get; set; }
       public string ResponseDescription { get; set; }
       public string ReqAmount { get; set; }
       public string PaidAmount { get; set; }
       public string TraceNumber { get; set; }
       public string SerialId { get; set; }
       public string TxnDate { get; set; }
       public string PAN { get; set; }
       public string TerminalId { get; set; }



       public Guid TransactionUniqueId { get; set; }
       public DateTime CreatedDateTime { get; set; }

       /// <summary>
       /// Private, so every instance goes through the public constructor's this() chain and gets a
       /// new TransactionUniqueId and a local-time CreatedDateTime.
       /// </summary>
       private TransactionParameters()
       {
           this.TransactionUniqueId = Guid.NewGuid();
           this.CreatedDateTime = DateTime.Now;
       }

       public TransactionParameters(string authorizationId)
           : this()
       {
           // The other string fields stay null until the caller sets them.
           this.AuthorizationId = authorizationId;
           
       }


    }
}
