/*
 * Event data for a POS transaction result, exposed to COM through IPosResultEventArgs; it takes a
 * snapshot of a TransactionParameters instance together with a success flag.
 */
using System;
using System.Runtime.InteropServices;

namespace Telbebex.Pc2Pos.Infrastructure
{
    [Guid("1EEB0F09-3640-4C56-820B-3C2546A40022")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IPosResultEventArgsEvent))]
    [ComVisible(true)]
    public class PosResultEventArgs : EventArgs, IPosResultEventArgs
    {
        public bool IsSuccessful { get; set; }
        public string AuthorizationId { get; set; }

        public string ResponseCode { get; set; }
        public string ResponseDescription { get; set; }
        public string PaidAmount { get; set; }
        public string TraceNumber { get; set; }
        public string SerialId { get; set; }
        public string TxnDate { get; set; }
        public string ReturnPAN { get; set; }
        public string TerminalID { get; set; }


        /// <summary>
        /// Values are copied once here, so later changes to txnParameters do not show. PAN becomes
        /// ReturnPAN, while ReqAmount, the unique id and the creation time are not carried over. A
        /// null txnParameters throws NullReferenceException.
        /// </summary>
        public PosResultEventArgs(bool isSuccessful, TransactionParameters txnParameters)
        {
            this.IsSuccessful = isSuccessful;
            this.AuthorizationId = txnParameters.AuthorizationId;
            this.ResponseCode = txnParameters.ResponseCode;
            this.ResponseDescription = txnParameters.ResponseDescription;
            this.PaidAmount = txnParameters.PaidAmount;
            this.TraceNumber = txnParameters.TraceNumber;
            this.TxnDate = txnParameters.TxnDate;
            this.ReturnPAN = txnParameters.PAN;
            this.TerminalID = txnParameters.TerminalId;
            this.SerialId = txnParameters.SerialId;
        }


    }
}
