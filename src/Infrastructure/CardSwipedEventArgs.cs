using System;

using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;

namespace Telbebex.Pc2Pos.Infrastructure
{
    [Guid("4EC5E2DB-C3BC-48CA-A728-49E9C6C13A22")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(ICardSwipedEventArgsEvent))]
    [ComVisible(true)]
    
    public class CardSwipedEventArgs : EventArgs, ICardSwipedEventArgs
    {
        public string CardNumber
        {
            get;
            set;
        }
        public string TerminalId
        {
            get;
            set;
        }
       

        public string AuthorizationId
        {
            get;
            set;
        }


        public CardSwipedEventArgs(string cardNumber, string terminalId,  string merchantId, string authorizationId)
        {
            this.CardNumber = cardNumber;
            this.TerminalId = terminalId;
            this.AuthorizationId = authorizationId;
            // Debug.WriteLine is compiled only into debug builds; it records which managed thread
            // built these arguments.
            Debug.WriteLine("ThreadID CardSwipedEventArgs:" + Thread.CurrentThread.ManagedThreadId);

        }

    }
}
