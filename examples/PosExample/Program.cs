// The point-of-sale program's part: one card payment through PosClientBase over the network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Infrastructure;
using Telbebex.Pc2Pos.Infrastructure;

namespace PosExample
{
    internal static class Program
    {
        /// <summary>
        /// The same value is passed as the timeout to WaitForPos, SendAmount and
        /// BlockingTransaction.
        /// </summary>
        private const int Timeout = 60;

        private static int Main(string[] args)
        {
            // Exit code 2 means bad arguments or an unusable receipt, 1 that Init failed or no
            // result arrived, and 0 that a result was printed.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: PosExample <ip> <port> <amount | share,share,...,total> [receipt.xml] [blocking]");
                return 2;
            }
            // "2000" gives one amount, and "300,700,1000" gives three with the total last; the
            // count later chooses the account type.
            List<string> amounts = args[2].Split(',').ToList();
            bool blocking = args.Contains("blocking");
            // The first optional argument that is not "blocking" names the receipt file, so the
            // two optional arguments may come in either order; it is null when there is none.
            string receipt = args.Skip(3).FirstOrDefault(arg => arg != "blocking");
            List<PrintItemResult> printList = new List<PrintItemResult>();
            // Without a receipt, the empty list is still passed on to the payment calls.
            if (receipt != null && !Common.ConvertStringToPrintItemList(File.ReadAllText(receipt), printList))
            {
                Console.WriteLine("{0} is not a receipt.", receipt);
                return 2;
            }

            PosClientBase client = new PosClientBase();
            ManualResetEvent done = new ManualResetEvent(false);
            // Stays 1 unless a result arrives, whether by event or from BlockingTransaction.
            int exitCode = 1;
            // The handlers go on before Init, which hands them to the transport.
            if (!blocking)
            {
                client.CardSwiped += (sender, e) =>
                {
                    Console.WriteLine("Card {0} swiped at terminal {1}, authorization id {2}", e.CardNumber.GetMasked(), e.TerminalId, e.AuthorizationId);
                    // The amount is sent back with the authorization id that the swipe carried.
                    client.SendAmount(amounts, e.AuthorizationId, printList, Timeout);
                };
                client.ErrorReceived += (sender, e) =>
                {
                    Console.WriteLine("Error {0}: {1} (authorization id {2}, terminal {3})", e.ErrorCode, e.ErrorDescription, e.AuthorizationId, e.TerminalId);
                    // The error handler and the result handler both release the main thread, which
                    // waits below.
                    done.Set();
                };
                client.PosResultReceived += (sender, e) =>
                {
                    Print(e);
                    exitCode = 0;
                    done.Set();
                };
            }

            // One amount pays Single; several, such as "300,700,1000", pay Share.
            AccountType accountType = amounts.Count == 1 ? AccountType.Single : AccountType.Share;
            // The network overload takes the port before the address, and int.Parse throws on a
            // port that is not a number.
            if (!client.Init(accountType, ClientLanguage.English, int.Parse(args[1]), args[0]))
            {
                Console.WriteLine("Init failed.");
                return 1;
            }
            if (blocking)
            {
                PosResultEventArgs result = client.BlockingTransaction(amounts, printList, Timeout);
                if (result != null)
                {
                    Print(result);
                    exitCode = 0;
                }
            }
            else if (client.WaitForPos(Timeout))
            {
                // This wait has no timeout of its own, so it ends only when an error or result
                // event sets done.
                done.WaitOne();
            }
            client.Dispose();
            return exitCode;
        }

        private static void Print(PosResultEventArgs result)
        {
            Console.WriteLine("IsSuccessful:     {0}", result.IsSuccessful);
            Console.WriteLine("Response:         {0} {1}", result.ResponseCode, result.ResponseDescription);
            Console.WriteLine("Paid amount:      {0}", result.PaidAmount);
            Console.WriteLine("PAN:              {0}", result.ReturnPAN == null ? "" : result.ReturnPAN.GetMasked());
            Console.WriteLine("Trace number:     {0}", result.TraceNumber);
            Console.WriteLine("Serial id:        {0}", result.SerialId);
            Console.WriteLine("Terminal id:      {0}", result.TerminalID);
            Console.WriteLine("Authorization id: {0}", result.AuthorizationId);
            Console.WriteLine("Date:             {0}", result.TxnDate);
        }
    }
}
