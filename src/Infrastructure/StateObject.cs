using System.Net.Sockets;

namespace Telbebex.Pc2Pos.Infrastructure
{
    /// <summary>
    /// State of one asynchronous receive: the connected socket and its receive buffer.
    /// </summary>
    public class StateObject
    {
        public Socket workSocket = null;
        public byte[] Buffer = new byte[1024];
    }
}
