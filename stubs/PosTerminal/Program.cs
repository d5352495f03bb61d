// Stand-in for the PC-POS card terminal, a device that cannot be had here. See Terminal.cs.
using System;

namespace PosTerminal
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("usage: PosTerminal <ip> <port> <pan> <terminalId> <balance> [cancel]");
                return 1;
            }
            bool cancel = args.Length > 5 && args[5] == "cancel";
            return new Terminal(args[0], int.Parse(args[1]), args[2], args[3], long.Parse(args[4]), cancel).Run();
        }
    }
}
