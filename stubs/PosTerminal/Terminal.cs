// Stand-in for the PC-POS card terminal, a device that cannot be had here. It plays the
// terminal's side of the protocol against the library's listener: it sends a card swipe (0x89),
// reads the amount request (0x91) and checks its LRC, decodes the total, the shares, the
// authorization id and the receipt lines, and answers with a result (0x92) that it computes from
// the request and its balance: "00" with the total paid when the total is within the balance,
// "51" with nothing paid when it is not, or EOT alone when told to cancel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PosTerminal
{
    public class Terminal
    {
        #region Fields

        private const byte Stx = 0x02, Etx = 0x03, Eot = 0x04, Ack = 0x06, Nak = 0x15;
        private static readonly string[] _alignments = { "right", "left", "center" };
        private static readonly string[] _receipts = { "customer", "merchant", "both" };

        // Trace number and serial id, counted as a terminal counts its transactions.
        private static int _sequence;

        private readonly string _ip;
        private readonly int _port;
        private readonly string _pan;
        private readonly string _terminalId;
        private readonly long _balance;
        private readonly bool _cancel;
        private readonly List<byte> _pending = new List<byte>();
        private Socket _socket;

        #endregion

        #region Properties

        public bool LrcValid { get; private set; }
        public long Total { get; private set; }
        public List<long> Shares { get; } = new List<long>();
        public string AuthorizationId { get; private set; }
        public List<string> ReceiptLines { get; } = new List<string>();
        public string ResponseCode { get; private set; }
        public TextWriter Output { get; set; } = Console.Out;

        #endregion

        public Terminal(string ip, int port, string pan, string terminalId, long balance, bool cancel)
        {
            _ip = ip;
            _port = port;
            _pan = pan;
            _terminalId = terminalId;
            _balance = balance;
            _cancel = cancel;
        }

        /// <summary>
        /// Runs one transaction. Returns 0 when it answered the request, 2 on a bad request (NAK
        /// sent), 3 when the library refused the card or ended the transaction, 4 when it did not
        /// acknowledge the result, 5 when it could not be reached.
        /// </summary>
        public int Run()
        {
            try
            {
                Connect();
                Send(Swipe());
                byte[] answer = Receive();
                if (answer == null || answer[0] != Ack)
                    return Say(3, "the library refused the card");

                byte[] request = Receive();
                if (request == null || request[0] != Stx)
                    return Say(3, "the library ended the transaction instead of sending an amount");
                LrcValid = request.Length > 43 && request[3] == 0x91 && request[request.Length - 1] == Lrc(request);
                if (!LrcValid)
                {
                    Send(Nak);
                    return Say(2, "bad amount request (type or LRC), sent NAK");
                }
                ReadRequest(request);
                Say(0, string.Format("total {0}{1}, authorization id {2}", Total,
                    Shares.Count == 0 ? "" : ", shares " + string.Join(", ", Shares), AuthorizationId));
                foreach (string line in ReceiptLines)
                    Say(0, "receipt " + line);

                if (_cancel)
                {
                    Send(Eot);
                    return Say(0, "cancelled by the customer, sent EOT");
                }
                ResponseCode = Total <= _balance ? "00" : "51";
                int sequence = Interlocked.Increment(ref _sequence) % 1000000;
                Send(Ack);
                Send(Result(ResponseCode == "00" ? Total : 0, sequence));
                answer = Receive();
                if (answer == null || answer[0] != Ack)
                    return Say(4, "the library did not acknowledge the result");
                Send(Eot);
                return Say(0, string.Format("answered \"{0}\", trace {1:D6}", ResponseCode, sequence));
            }
            catch (SocketException ex)
            {
                return Say(5, "cannot talk to the library: " + ex.Message);
            }
            finally
            {
                if (_socket != null)
                    _socket.Close();
            }
        }

        #region Frames

        private byte[] Swipe()
        {
            byte[] frame = NewFrame(44, 0x89);
            PutText(frame, 4, 20, _pan, (byte)'F');
            PutText(frame, 34, 8, _terminalId, 0);
            return Seal(frame);
        }

        private byte[] Result(long paid, int sequence)
        {
            byte[] frame = NewFrame(87, 0x92);
            PutText(frame, 5, 2, ResponseCode, 0);
            PutText(frame, 27, 6, sequence.ToString("D6"), 0);
            PutBcd(frame, 33, 8, paid);
            PutText(frame, 51, 20, _pan, (byte)'F');
            PutText(frame, 71, 8, _terminalId, 0);
            PutBcd(frame, 82, 3, sequence);
            return Seal(frame);
        }

        /// <summary>
        /// Total at 8, authorization id at 35, print data flagged at 41, and in a shared payment
        /// ten share slots between the print data and ETX.
        /// </summary>
        private void ReadRequest(byte[] frame)
        {
            Total = GetBcd(frame, 8, 8);
            AuthorizationId = Encoding.ASCII.GetString(frame, 35, 6);
            int index = 41;
            if (frame[index++] == 0x01)
            {
                int length = int.Parse(Encoding.ASCII.GetString(frame, index, 3));
                if (length > 0)
                    ReadReceipt(Encoding.GetEncoding(1256).GetString(frame, index + 3, length));
                index += 3 + length + 1;
            }
            if (frame.Length - index == 82)
            {
                for (int slot = index; slot < index + 80; slot += 8)
                {
                    long share = GetBcd(frame, slot, 8);
                    if (share != 0)
                        Shares.Add(share);
                }
            }
        }

        /// <summary>
        /// Count, then per line an alignment digit, a receipt digit, and the item and the value,
        /// each after its three-digit length.
        /// </summary>
        private void ReadReceipt(string text)
        {
            int index = 1;
            for (int count = text[0] - '0'; count > 0; count--)
            {
                int alignment = text[index] - '0', receipt = text[index + 1] - '0';
                index += 2;
                string item = ReadField(text, ref index);
                string value = ReadField(text, ref index);
                ReceiptLines.Add(string.Format("[{0}, {1}] {2} {3}", _receipts[receipt], _alignments[alignment], item, value));
            }
        }

        private static string ReadField(string text, ref int index)
        {
            int length = int.Parse(text.Substring(index, 3));
            string field = text.Substring(index + 3, length);
            index += 3 + length;
            return field;
        }

        private static byte[] NewFrame(int size, byte type)
        {
            byte[] frame = new byte[size];
            int length = size - 5;
            frame[0] = Stx;
            frame[1] = (byte)((length / 1000 % 10) << 4 | length / 100 % 10);
            frame[2] = (byte)((length / 10 % 10) << 4 | length % 10);
            frame[3] = type;
            frame[size - 2] = Etx;
            return frame;
        }

        private static byte[] Seal(byte[] frame)
        {
            frame[frame.Length - 1] = Lrc(frame);
            return frame;
        }

        // XOR of every byte after STX up to the LRC.
        private static byte Lrc(byte[] frame)
        {
            byte lrc = 0;
            for (int i = 1; i < frame.Length - 1; i++)
                lrc ^= frame[i];
            return lrc;
        }

        private static void PutText(byte[] frame, int offset, int size, string text, byte pad)
        {
            for (int i = 0; i < size; i++)
                frame[offset + i] = i < text.Length ? (byte)text[i] : pad;
        }

        private static void PutBcd(byte[] frame, int offset, int size, long value)
        {
            for (int i = offset + size - 1; i >= offset; i--, value /= 100)
                frame[i] = (byte)((value / 10 % 10) << 4 | value % 10);
        }

        private static long GetBcd(byte[] frame, int offset, int size)
        {
            long value = 0;
            for (int i = offset; i < offset + size; i++)
                value = value * 100 + (frame[i] >> 4) * 10 + (frame[i] & 0x0F);
            return value;
        }

        #endregion

        #region Connection

        private void Connect()
        {
            for (int attempt = 1; ; attempt++)
            {
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    _socket.Connect(_ip, _port);
                    _socket.ReceiveTimeout = 30000;
                    return;
                }
                catch (SocketException)
                {
                    _socket.Close();
                    if (attempt == 100)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        // A pause after each message keeps it apart from the next one on the library's side.
        private void Send(params byte[] data)
        {
            _socket.Send(data);
            Thread.Sleep(200);
        }

        /// <summary>
        /// The next message: one control byte, or a frame with every byte that came with it. Null
        /// when the library closed the connection.
        /// </summary>
        private byte[] Receive()
        {
            if (_pending.Count == 0 && !Fill())
                return null;
            byte[] message = _pending[0] == Stx ? _pending.ToArray() : new[] { _pending[0] };
            _pending.RemoveRange(0, message.Length);
            return message;
        }

        private bool Fill()
        {
            byte[] buffer = new byte[2048];
            try
            {
                int read = _socket.Receive(buffer);
                if (read == 0)
                    return false;
                _pending.AddRange(new ArraySegment<byte>(buffer, 0, read));
                // The rest of a frame follows within a moment.
                Thread.Sleep(200);
                while (_socket.Available > 0)
                {
                    read = _socket.Receive(buffer);
                    _pending.AddRange(new ArraySegment<byte>(buffer, 0, read));
                }
                return true;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                return false;
            }
        }

        private int Say(int exitCode, string text)
        {
            Output.WriteLine("Terminal: " + text);
            return exitCode;
        }

        #endregion
    }
}
