namespace Telbebex.Pc2Pos.Infrastructure
{
    /// <summary>
    /// Single pays one amount; Share pays a total split into shares.
    /// </summary>
    public enum AccountType
    {
        Single,
        Share
    }

    /// <summary>
    /// The transport chosen by the last Init: serial port or network.
    /// </summary>
    public enum MediaType
    {
        COM,
        Network
    }

    /// <summary>
    /// Language of response texts; any value other than English gives Persian.
    /// </summary>
    public enum ClientLanguage
    {
        English,
        Persian
    }

    /// <summary>
    /// Alignment of a receipt line; the value is the digit sent to the terminal.
    /// </summary>
    public enum Alignment
    {
        Right = 0,
        Left = 1,
        Center = 2
    }

    /// <summary>
    /// Receipt a line is printed on; the value is the digit sent to the terminal.
    /// </summary>
    public enum ReceiptType
    {
        Customer = 0,
        Merchant = 1,
        Both = 2
    }

    /// <summary>
    /// Protocol state, and the byte value of a control character or frame type.
    /// </summary>
    public enum MessageState
    {
        None = 0,
        MsgEOT = 0x04,
        MsgAck = 0x06,
        MsgNak = 0x15,
        Msg0x89 = 0x89,
        Msg0x91 = 0x91,
        Msg0x92 = 0x92,
        State0x99 = 0x99,
        State0x9A = 0x9A,
        State0x9B = 0x9B,
        State0x9C = 0x9C,
        State0xBB = 0xBB,
        State0xBC = 0xBC
    }
}
