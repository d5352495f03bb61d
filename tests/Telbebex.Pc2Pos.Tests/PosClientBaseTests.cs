/*
 * Integration tests that run PosClientBase end to end against the Terminal stub over loopback TCP.
 * Pay builds one client and subscribes its handlers before or after a network Init. It then starts
 * the stub on its own task, calls WaitForPos and waits for a result or error event. Finally it
 * disposes the client and returns what the events and the stub recorded. Assertions read both
 * sides: the event arguments the library raised, and the stub's parsed view of the frame it
 * received.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using PosTerminal;
using Telbebex.Pc2Pos.Infrastructure;
using Xunit;

// The clients share log4net, the config file and the ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telbebex.Pc2Pos.Tests
{
    /// <summary>
    /// PosClientBase as a point-of-sale program drives it, against the terminal's stand-in on
    /// 127.0.0.1.
    /// </summary>
    public class PosClientBaseTests
    {
        private const string Ip = "127.0.0.1";
        /// <summary>
        /// Sixteen digits, which the stub pads with 'F' to fill its 20-byte field; the results must
        /// still equal this exact string.
        /// </summary>
        private const string Pan = "6037991234567890";
        private const string TerminalId = "12345678";
        /// <summary>
        /// Advanced once per client, so each test listens on a port that no earlier test used in
        /// this run.
        /// </summary>
        private static int _port = 18100;

        /// <summary>
        /// Holds whatever each event delivered, plus the stub for reading what it parsed; events
        /// that were never raised leave nulls.
        /// </summary>
        private class Payment
        {
            public CardSwipedEventArgs Swiped;
            public PosResultEventArgs Result;
            public ErrorReceivedEventArgs Error;
            public Terminal Terminal;
        }

        private static Task<int> StartTerminal(int port, long balance, bool cancel, out Terminal terminal)
        {
            // Output is discarded. The out parameter hands back the stub so its parsed fields can
            // be read after Run, and the task returns Run's exit code.
            Terminal started = new Terminal(Ip, port, Pan, TerminalId, balance, cancel) { Output = TextWriter.Null };
            terminal = started;
            return Task.Run(() => started.Run());
        }

        private static List<PrintItemResult> PrintItems(int count)
        {
            // Right-aligned customer lines valued "0" to count-1; the tests use ten of them as a
            // list the library refuses with "27".
            return Enumerable.Range(0, count)
                .Select(i => new PrintItemResult("Item", i.ToString(), Alignment.Right, ReceiptType.Customer)).ToList();
        }

        /// <summary>
        /// Events first (or right after Init), then network Init and WaitForPos; CardSwiped answers
        /// with SendAmount.
        /// </summary>
        private static Payment Pay(string amounts, List<PrintItemResult> printList = null, long balance = 50000,
            bool cancel = false, string authorizationId = null, bool subscribeAfterInit = false)
        {
            int port = _port++;
            Payment payment = new Payment();
            ManualResetEventSlim done = new ManualResetEventSlim();
            PosClientBase client = new PosClientBase();
            Action subscribe = () =>
            {
                client.CardSwiped += (sender, e) =>
                {
                    payment.Swiped = e;
                    // A non-null authorizationId replaces the one from the swipe, which lets a
                    // test send a mismatched id.
                    client.SendAmount(amounts.Split(',').ToList(), authorizationId ?? e.AuthorizationId, printList, 10);
                };
                client.ErrorReceived += (sender, e) => { payment.Error = e; done.Set(); };
                client.PosResultReceived += (sender, e) => { payment.Result = e; done.Set(); };
            };

            // Subscribing after Init checks that handlers added late still fire.
            if (!subscribeAfterInit)
                subscribe();
            Assert.True(client.Init(AccountType.Single, ClientLanguage.English, port, Ip));
            if (subscribeAfterInit)
                subscribe();
            // The stub starts after Init, so the listener already exists; the stub also retries
            // its connect up to 100 times, 100 ms apart.
            Task<int> terminal = StartTerminal(port, balance, cancel, out payment.Terminal);
            Assert.True(client.WaitForPos(10));
            // Both waits are bounded at 20 s, and the stub's exit code is not checked here.
            Assert.True(done.Wait(20000));
            terminal.Wait(20000);
            client.Dispose();
            return payment;
        }

        [Fact]
        public void SendAmount_WithReceipt_IsApproved()
        {
            List<PrintItemResult> receipt = new List<PrintItemResult>
            {
                new PrintItemResult("Store", "Market", Alignment.Center, ReceiptType.Both),
                new PrintItemResult("Invoice", "42", Alignment.Left, ReceiptType.Customer)
            };
            // 12000 is within the stub's default balance of 50000, so the stub answers "00" and
            // pays the full total.
            Payment payment = Pay("12000", receipt);

            Assert.Equal(Pan, payment.Swiped.CardNumber);
            Assert.Equal(TerminalId, payment.Swiped.TerminalId);
            Assert.Matches("^[0-9]{6}$", payment.Swiped.AuthorizationId);
            Assert.True(payment.Terminal.LrcValid);
            Assert.Equal(payment.Swiped.AuthorizationId, payment.Terminal.AuthorizationId);
            // The stub formats each line as "[receipt, alignment] item value", so this checks that
            // both digits and both text fields arrived, in order.
            Assert.Equal(new[] { "[both, center] Store Market", "[customer, left] Invoice 42" }, payment.Terminal.ReceiptLines);
            Assert.True(payment.Result.IsSuccessful);
            Assert.Equal("00", payment.Result.ResponseCode);
            Assert.Equal("12000", payment.Result.PaidAmount);
            Assert.Equal(Pan, payment.Result.ReturnPAN);
            Assert.Matches("^[0-9]{6}$", payment.Result.TraceNumber);
            Assert.Equal(payment.Swiped.AuthorizationId, payment.Result.AuthorizationId);
            // The date of the transaction, on the 24-hour clock.
            Assert.InRange(DateTime.ParseExact(payment.Result.TxnDate, "yyyy/MM/dd HH:mm:ss", CultureInfo.CurrentCulture),
                DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void Events_SubscribedAfterInit_AreRaised()
        {
            Payment payment = Pay("2000", subscribeAfterInit: true);

            Assert.Equal(Pan, payment.Swiped.CardNumber);
            Assert.Equal("00", payment.Result.ResponseCode);
        }

        [Fact]
        public void SendAmount_SharedPayment_SendsTotalAndShares()
        {
            // The last amount is the total: the stub reads 1000, then the non-zero share slots 300
            // and 700.
            Payment payment = Pay("300,700,1000");

            Assert.True(payment.Terminal.LrcValid);
            Assert.Equal(1000, payment.Terminal.Total);
            Assert.Equal(new long[] { 300, 700 }, payment.Terminal.Shares);
            Assert.Equal("00", payment.Result.ResponseCode);
            Assert.Equal("1000", payment.Result.PaidAmount);
        }

        /// <summary>
        /// "60000" exceeds the 50000 balance, so the stub declines with "51". For "02000" the stub
        /// pays the parsed total 2000, which the library reports as "92".
        /// </summary>
        [Theory]
        [InlineData("60000", "51", "Insufficient Funds")]
        [InlineData("02000", "92", "Different Amounts")]
        public void SendAmount_DeclinedOrPaidAnotherAmount_IsNotSuccessful(string amount, string code, string description)
        {
            Payment payment = Pay(amount);

            Assert.False(payment.Result.IsSuccessful);
            Assert.Equal(code, payment.Result.ResponseCode);
            Assert.Equal(description, payment.Result.ResponseDescription);
        }

        /// <summary>
        /// The cases are: 400, under the configured minimum of 500 ("02"); an id other than the
        /// swiped one ("01"); ten print items ("27"); and the stub cancelling with EOT alone
        /// ("98").
        /// </summary>
        [Theory]
        [InlineData("400", null, 0, false, "02")]
        [InlineData("2000", "999999", 0, false, "01")]
        [InlineData("2000", null, 10, false, "27")]
        [InlineData("2000", null, 0, true, "98")]
        public void SendAmount_ReportsErrors(string amount, string authorizationId, int printItems, bool cancel, string code)
        {
            Payment payment = Pay(amount, PrintItems(printItems), cancel: cancel, authorizationId: authorizationId);

            Assert.Null(payment.Result);
            Assert.Equal(code, payment.Error.ErrorCode);
            // The expected description is built with 500, the minimum the host config sets, as the
            // amount for the "02" text.
            Assert.Equal(Common.GetResponseMessage(ClientLanguage.English, code, 500), payment.Error.ErrorDescription);
            // Even errors carry the terminal id that came with the swipe.
            Assert.Equal(TerminalId, payment.Error.TerminalId);
        }

        [Fact]
        public void WaitForPos_WithNoTerminal_TimesOut()
        {
            ErrorReceivedEventArgs error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            PosClientBase client = new PosClientBase();
            client.ErrorReceived += (sender, e) => { error = e; done.Set(); };
            Assert.True(client.Init(AccountType.Single, ClientLanguage.English, _port++, Ip));

            // When no terminal connects, WaitForPos still returns true at once, and error "68"
            // follows after its timeout, within five seconds.
            Assert.True(client.WaitForPos(1));
            Assert.True(done.Wait(5000));
            Assert.Equal("68", error.ErrorCode);
            client.Dispose();
        }

        [Fact]
        public void BlockingTransaction_ReturnsTheResult()
        {
            int port = _port++;
            PosClientBase client = new PosClientBase();
            List<string> errors = new List<string>();
            client.ErrorReceived += (sender, e) => errors.Add(e.ErrorCode);
            Assert.True(client.Init(AccountType.Single, ClientLanguage.English, port, Ip));

            // Refused before any card is swiped.
            Assert.Equal("96", client.BlockingTransaction(new List<string> { "2000" }, PrintItems(10), 10).ResponseCode);
            Assert.Equal("95", client.BlockingTransaction(new List<string> { "10" }, null, 10).ResponseCode);
            // Both refusals also raise ErrorReceived, with "27" and "02" in call order, while the
            // codes they return are "96" and "95".
            Assert.Equal(new[] { "27", "02" }, errors);

            Terminal terminal;
            Task<int> run = StartTerminal(port, 50000, false, out terminal);
            // The blocking call carries out the whole exchange itself, and the stub's exit code 0
            // shows it received the acknowledgement of its result.
            PosResultEventArgs result = client.BlockingTransaction(new List<string> { "2000" }, null, 10);
            Assert.Equal(0, run.Result);
            Assert.True(result.IsSuccessful);
            Assert.Equal("2000", result.PaidAmount);
            Assert.Equal(Pan, result.ReturnPAN);
            client.Dispose();
        }

        [Fact]
        public void Init_WritesTheConfigTemplate_AndEachClientTakesTheNextId()
        {
            // Removing the file and marking log4net unconfigured makes Init write the config
            // template afresh.
            File.Delete("Telbebex.PcPos.config");
            LogManager.GetRepository().Configured = false;
            PosClientBase first = new PosClientBase(), second = new PosClientBase();

            Assert.True(first.Init(AccountType.Single, ClientLanguage.English, _port++, Ip));
            Assert.True(File.Exists("Telbebex.PcPos.config"));
            Assert.True(second.Init(AccountType.Single, ClientLanguage.English, _port++, Ip));

            // A refused amount comes back at once with the client's authorization id.
            Assert.Equal("000002", first.BlockingTransaction(new List<string> { "10" }, null, 0).AuthorizationId);
            // The second client's id is the one after the first client's, and each is padded to
            // six digits.
            Assert.Equal("000003", second.BlockingTransaction(new List<string> { "10" }, null, 0).AuthorizationId);
        }

        [Fact]
        public void Dispose_FreesThePort()
        {
            int port = _port++;
            PosClientBase first = new PosClientBase(), second = new PosClientBase();
            Assert.True(first.Init(AccountType.Single, ClientLanguage.English, port, Ip));
            // Dispose releases the port, so the second Init can bind it; Dispose("token") does the
            // same for the third client, which then completes a payment there.
            first.Dispose();
            Assert.True(second.Init(AccountType.Single, ClientLanguage.English, port, Ip));
            second.Dispose("token");

            PosClientBase third = new PosClientBase();
            Assert.True(third.Init(AccountType.Single, ClientLanguage.English, port, Ip));
            Terminal terminal;
            Task<int> run = StartTerminal(port, 50000, false, out terminal);
            Assert.True(third.BlockingTransaction(new List<string> { "2000" }, null, 10).IsSuccessful);
            third.Dispose();
        }

        [Fact]
        public void NetworkInit_WithAnIpNotOfThisMachine_Fails()
        {
            PosClientBase client = new PosClientBase();

            Assert.False(client.Init(AccountType.Single, ClientLanguage.English, _port++, "127.0.0.2"));
            Assert.False(client.WaitForPos(1));
        }

        [Fact]
        public void SerialInit_WithAMissingPort_Fails()
        {
            // A COM port name the machine lacks makes the serial Init return false.
            Assert.False(new PosClientBase().Init(AccountType.Single, ClientLanguage.English, "COM99"));
        }

        [Fact]
        public void SerialBlockingTransaction_WithABadPrintList_ReturnsTheError()
        {
            // PosClient is built from an id alone, with no Init, yet the ten-item list still
            // returns "96" and raises "27".
            PosClient client = new PosClient("000001");
            string error = null;
            client.ErrorReceived += (sender, e) => error = e.ErrorCode;

            Assert.Equal("96", client.BlockingTransaction(new List<string> { "2000" }, PrintItems(10), 0).ResponseCode);
            Assert.Equal("27", error);
        }
    }
}
