/*
 * Unit tests of the static Common helpers, run without any terminal or socket. They cover response
 * texts by language and code, parsing of receipt XML into PrintItemResult items, frame validation,
 * PAN extraction from a swipe frame, and settings read from the host's configuration.
 */
using System.Collections.Generic;
using Telbebex.Pc2Pos.Infrastructure;
using Xunit;

namespace Telbebex.Pc2Pos.Tests
{
    public class CommonTests
    {
        [Fact]
        public void GetResponseMessage_GivesTheCodesTextInTheLanguage()
        {
            Assert.Equal("Successful Transaction", Common.GetResponseMessage(ClientLanguage.English, "00", 1000));
            Assert.Equal("پرداخت موفق", Common.GetResponseMessage(ClientLanguage.Persian, "00", 1000));
            Assert.Equal("Issuer Is Down", Common.GetResponseMessage(ClientLanguage.English, "80", 1000));
            // The amount argument appears in the "02" text, here 1500.
            Assert.Equal("Amount can not be less than \"1500\"", Common.GetResponseMessage(ClientLanguage.English, "02", 1500));
            Assert.Equal("Unknown Error", Common.GetResponseMessage(ClientLanguage.English, "XY", 1000));
        }

        [Fact]
        public void ConvertStringToPrintItemList_ReadsNamesAndDigits()
        {
            var items = new List<PrintItemResult>();
            // Element names match in either case, and alignment and receipt type accept an enum
            // name or its digit: "1" gives Left and "2" gives Both.
            Assert.True(Common.ConvertStringToPrintItemList(
                "<receipt><line><item>Store</item><value>Market</value><alignment>Center</alignment><receipttype>Merchant</receipttype></line>" +
                "<line><Item>Invoice</Item><Value>42</Value><Alignment>1</Alignment><ReceiptType>2</ReceiptType></line></receipt>", items));

            Assert.Equal(2, items.Count);
            Assert.Equal("Store", items[0].Item);
            Assert.Equal("Market", items[0].Value);
            Assert.Equal(Alignment.Center, items[0].Alignment);
            Assert.Equal(ReceiptType.Merchant, items[0].ReceiptType);
            Assert.Equal("Invoice", items[1].Item);
            Assert.Equal(Alignment.Left, items[1].Alignment);
            Assert.Equal(ReceiptType.Both, items[1].ReceiptType);
        }

        [Fact]
        public void ConvertStringToPrintItemList_EmptyAddsNothing_MalformedFails()
        {
            var items = new List<PrintItemResult>();
            // An empty string counts as success and adds nothing, while a truncated document
            // returns false.
            Assert.True(Common.ConvertStringToPrintItemList("", items));
            Assert.Empty(items);
            Assert.False(Common.ConvertStringToPrintItemList("<receipt><line>", items));
        }

        [Fact]
        public void ValidateMessage_RefusesBadFrames()
        {
            byte[] frame = { 0x02, 0x00, 0x05, 0x89, 0x31, 0x03, 0x00 };
            // The LRC is the XOR of every byte after STX through ETX, here bytes 1 to 5.
            frame[6] = (byte)(0x00 ^ 0x05 ^ 0x89 ^ 0x31 ^ 0x03);
            Assert.True(Common.ValidateMessage(MessageState.Msg0x89, frame));

            // The same frame fails under another type, after one LRC bit is flipped, and when cut
            // short; an ACK followed by a second byte fails as well.
            Assert.False(Common.ValidateMessage(MessageState.Msg0x92, frame));
            frame[6] ^= 0x01;
            Assert.False(Common.ValidateMessage(MessageState.Msg0x89, frame));
            Assert.False(Common.ValidateMessage(MessageState.Msg0x89, new byte[] { 0x02, 0x00, 0x05 }));
            Assert.False(Common.ValidateMessage(MessageState.MsgAck, new byte[] { 0x06, 0x06 }));
        }

        [Fact]
        public void GetPAN_WithNoLeadingDigit_GivesTheFieldInHex()
        {
            byte[] frame = new byte[44];
            // Offset 4 starts the 20-byte PAN field. Because '=' is not a digit, the field comes
            // back as hex: 3D, then 31, then 18 zero bytes written as 36 zeros.
            frame[4] = (byte)'=';
            frame[5] = (byte)'1';

            Assert.Equal("3D31" + new string('0', 36), Common.GetPAN(MessageState.Msg0x89, frame));
        }

        [Fact]
        public void Settings_ComeFromTheHostsAppConfig()
        {
            // These values come from the test host's app config, so they change with that file.
            Assert.Equal(500, Common.MinimumAmount);
            Assert.Equal("Log/", Common.LogPath);
        }
    }
}
