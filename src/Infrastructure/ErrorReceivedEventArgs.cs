/*
 * Holds the authorization id, error code, description and terminal id reported for a failed
 * operation, and exposes them to COM through IErrorReceivedEventArgs.
 */
using System;

using System.Runtime.InteropServices;

namespace Telbebex.Pc2Pos.Infrastructure
{
    [Guid("C029A4A8-FAC4-4822-B08F-BF594C25E622")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IErrorReceivedEventArgsEvent))]
    [ComVisible(true)]
    
    public class ErrorReceivedEventArgs : EventArgs,IErrorReceivedEventArgs
    {
        public string AuthorizationId { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public string TerminalId { get; set; }

        /// <summary>
        /// Values are stored as given, nulls included; terminalId comes last, after the
        /// description.
        /// </summary>
        public ErrorReceivedEventArgs(string authorizationId, string errorCode, string errorDescription, string terminalId)
        {
            this.AuthorizationId = authorizationId;
            this.ErrorCode = errorCode;
            this.ErrorDescription = errorDescription;
            this.TerminalId = terminalId;
        }
    }
}
