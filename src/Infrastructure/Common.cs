/*
 * Static helpers for a card-terminal link. They keep a small XML config file holding a rolling
 * authorization number and a log folder, check the framing and checksum of raw terminal frames,
 * and read fixed-offset fields out of them. They also turn response codes into English or Persian
 * text and build or parse receipt print lists. The Get* extractors copy at fixed offsets with no
 * length check, except the two-argument GetTerminalID, so a frame that is too short makes
 * Array.Copy throw. The config lookups reach entries by child and attribute position, so they
 * depend on the element order in _InitialConfigValue. LogPath and MinimumAmount cache their first
 * usable value in static fields shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;
using Infrastructure;

namespace Telbebex.Pc2Pos.Infrastructure
{
    public class Common
    {
        #region Fields

        /// <summary>
        /// Cached by LogPath once it is first resolved; a null or empty value makes the getter look
        /// it up again.
        /// </summary>
        private static string _logPath;
        /// <summary>
        /// Cached by MinimumAmount; zero means "not loaded yet", so a configured value of 0 is
        /// re-read on every call.
        /// </summary>
        private static int _minimumAmount;

        #endregion

        #region Variables

        /// <summary>
        /// A relative file name, so it resolves against the process's current directory rather than
        /// the assembly's folder.
        /// </summary>
        internal static readonly string _MainConfigPath = "Telbebex.PcPos.config";

        /// <summary>
        /// This is the template written when the config file is absent. The index lookups below
        /// assume its order: appSettings is the second child of configuration, and within it
        /// AuthorizationId is entry 1 and LogPath is entry 2, each with value as attribute 1.
        /// Reordering entries here breaks those lookups.
        /// </summary>
        internal static readonly string _InitialConfigValue = @"<?xml version=""1.0""?>  <configuration>    <configSections>      <section name=""log4net"" type=""log4net.Config.Log4NetConfigurationSectionHandler, log4net"" />    </configSections>    <appSettings>      <add key=""MinimumAmount"" value=""1000"" />      <add key=""AuthorizationId"" value=""000001""/>      <add key=""LogPath"" value=""D:\Log\""/>    </appSettings>  </configuration> ";

        #endregion

        #region Internal & Public Methods

        /// <summary>
        /// Reads the stored authorization number, increments it, writes it back, and returns the
        /// new value. For example, a stored "000001" is parsed as 1, saved as "2" (without padding)
        /// and returned as 2. Callers pad the result to six digits.
        /// </summary>
        internal static int GetAuthorizationId(string configPathValue)
        {
            int value = 0;
            // Any failure returns 0. That includes a missing file, a different element layout, or
            // a non-numeric value. The file is then left unchanged, or rewritten if only the write
            // itself failed.
            try
            {
                string xmlContent = File.ReadAllText(configPathValue);
                XmlDocument configDocument = new XmlDocument();
                configDocument.LoadXml(xmlContent);
                // The path is appSettings (child 1), then the AuthorizationId entry (child 1),
                // then its value attribute (attribute 1). It follows the order of the template in
                // _InitialConfigValue.
                value = int.Parse(configDocument.DocumentElement.ChildNodes[1].ChildNodes[1].Attributes[1].Value);
                configDocument.DocumentElement.ChildNodes[1].ChildNodes[1].Attributes[1].Value = (++value).ToString();
                xmlContent = configDocument.OuterXml;
                File.WriteAllText(configPathValue, xmlContent);

                return value;
            }
            catch (Exception)
            {
                return 0;
            }

        }

        /// <summary>
        /// Maps a two-character terminal response code to display text in the chosen language. Only
        /// "02" uses minimumAmount, which is formatted into the message.
        /// </summary>
        public static string GetResponseMessage(ClientLanguage Language, string responseCode, int minimumAmount)
        {
            switch (responseCode)
            {
                case "00":
                    return Language == ClientLanguage.English ? "Successful Transaction" : "پرداخت موفق";
                // Several codes share text through goto chains. "01" gives the POS timeout text,
                // "13" gives "Invalid Amount", "34" and "43" give "Warning", and "80" reaches
                // "Issuer Is Down" via "84".
                case "01":
                    goto case "99";
                case "02":
                    return Language == ClientLanguage.English ? string.Format("Amount can not be less than \"{0}\"", minimumAmount.ToString()) : string.Format("مبلغ تراکنش نمی تواند از \"{0}\" کوچکتر باشد", minimumAmount.ToString());
                case "12":
                    return Language == ClientLanguage.English ? "Invalid Transaction" : "تراکنش نامعتبر";
                case "13":
                    goto case "79";
                case "20":
                    return Language == ClientLanguage.English ? "Invalid Response" : "پاسخ نامعتبر";
                case "26":
                    return Language == ClientLanguage.English ? "Transaction Error" : "خطا در تراکنش";
                case "27":
                    return Language == ClientLanguage.English ? "Invalid Additional Data" : "داده اضافی نامعتبر";
                case "28":
                    return Language == ClientLanguage.English ? "Not Payable" : "غیرقابل پرداخت";
                case "30":
                    return Language == ClientLanguage.English ? "Format Error" : "خطا در قالب اطلاعات";
                case "33":
                    return Language == ClientLanguage.English ? "Expired Card" : "تاریخ انقضای کارت سپری شده است";
                case "34":
                    goto case "63";
                case "38":
                    return Language == ClientLanguage.English ? "Pin Try Exceeded" : "تعداد دفعات ورود رمز غلط بیش از حدمجاز است";
                case "43":
                    goto case "63";
                case "51":
                    return Language == ClientLanguage.English ? "Insufficient Funds" : "موجودی کافی نمی باشد";
                case "55":
                    return Language == ClientLanguage.English ? "Incorrect Pin" : "رمز کارت نا معتبر است";
                case "57":
                    return Language == ClientLanguage.English ? "Not Permitted By Card Holder" : "انجام تراکنش مربوطه توسط دارنده ی کارت مجاز نمی باشد";
                case "58":
                    return Language == ClientLanguage.English ? "Not Permitted By Terminal" : "انجام تراکنش مربوطه توسط پایانه ی انجام دهنده مجاز نمی باشد";
                case "61":
                    return Language == ClientLanguage.English ? "Pay Amount Exceeds Withdraw" : "مبلغ تراکنش بیش از حد مجاز می باشد";
                case "63":
                    return Language == ClientLanguage.English ? "Warning" : "اخطار امنیتی";
                case "68":
                    return Language == ClientLanguage.English ? "Late Response" : "عدم دریافت پاسخ در زمان مناسب";
                case "69":
                    return Language == ClientLanguage.English ? "Pin Try Exceeded" : "تعداد دفعات ورود رمزغلط بیش از حدمجاز است";
                case "75":
                    return Language == ClientLanguage.English ? "Pin Try Exceeded" : "تعداد دفعات ورود رمزغلط بیش از حدمجاز است";
                case "78":
                    return Language == ClientLanguage.English ? "CARD IS INACTIVE" : "کارت غیرفعال می  باشد";
                case "79":
                    return Language == ClientLanguage.English ? "Invalid Amount" : "مبلغ نامعتبر";
                case "80":
                    goto case "84";
                case "84":
                    goto case "91";
                case "91":
                    return Language == ClientLanguage.English ? "Issuer Is Down" : "عدم پاسخ از سوی صادرکننده ی کارت";
                case "92":
                    return Language == ClientLanguage.English ? "Different Amounts" : "مبالغ متفاوت";
                case "95":
                    return Language == ClientLanguage.English ? "Incorrect Data" : "داده نامعتبر";
                case "96":
                    return Language == ClientLanguage.English ? "Incorrect Additional Data" : "داده اضافی نامعتبر";
                case "97":
                    return Language == ClientLanguage.English ? "No Connection" : "عدم ارتباط با مرکز";
                case "98":
                    return Language == ClientLanguage.English ? "Canceled By User" : "لغو عملیات توسط کاربر";
                case "99":
                    return Language == ClientLanguage.English ? "POS Timeout" : "عدم دریافت پاسخ در زمان مناسب در کارتخوان";

                // Any code not listed, including null, gets the generic unknown-error text.
                default:
                    return Language == ClientLanguage.English ? "Unknown Error" : "خطای نامشخص";
            }
        }

        /// <summary>
        /// Checks that a received frame fits the expected message type and has a valid checksum.
        /// Returns true only if both checks pass.
        /// </summary>
        internal static bool ValidateMessage(MessageState state, byte[] rawMsg)
        {
            byte[] lrcPart;
            byte lrcByte = 0x00;
            byte calculatedLRC = 0x00;
            // The three data messages need at least four bytes, because byte 3 is read as the
            // message type below. The length-minus-three test rejects lengths of 3 or less.
            if (state == MessageState.Msg0x89 || state == MessageState.Msg0x91 ||
                state == MessageState.Msg0x92)
                if (rawMsg.Length - 3 <= 0)
                    return false;
            // ACK, NAK and EOT frames are exactly one byte. They are accepted by value alone and
            // never reach the checksum step.
            if (state == MessageState.MsgAck || state == MessageState.MsgNak ||
                state == MessageState.MsgEOT)
                if (rawMsg.Length != 1)
                    return false;


           
            // The State* values and None only skip the type check here. They still go through the
            // checksum comparison.
            switch (state)
            {
                case MessageState.MsgAck:
                    if ((rawMsg[0] != (byte)MessageState.MsgAck))
                        return false;
                    return true;
                case MessageState.MsgEOT:
                    if ((rawMsg[0] != (byte)MessageState.MsgEOT))
                        return false;
                    return true;
                case MessageState.MsgNak:
                    if ((rawMsg[0] != (byte)MessageState.MsgNak))
                        return false;
                    return true;
                case MessageState.State0x99:
                    break;
                case MessageState.State0x9A:
                    break;
                case MessageState.State0x9B:
                    break;
                case MessageState.State0x9C:
                    break;
                case MessageState.State0xBB:
                    break;
                case MessageState.State0xBC:
                    break;
                case MessageState.None:
                    break;

                // In data frames, byte 3 carries the message code, which must match the expected
                // state.
                case MessageState.Msg0x89:
                    if (rawMsg[3] != 0x89)
                        return false;
                    break;

                case MessageState.Msg0x91:
                    if ((rawMsg[3] != 0x91))
                        return false;
                    break;

                case MessageState.Msg0x92:
                    if ((rawMsg[3] != 0x92))
                        return false;
                    break;
                default:
                    break;

            }

            // The checksum covers every byte except the first and the last, and is compared with
            // the last byte. For example, frame [02, 10, 20, 30] checks 0x10 XOR 0x20 = 0x30
            // against the trailing 0x30, so it passes.
            lrcPart = new byte[rawMsg.Length - 2];
            Array.Copy(rawMsg, 1, lrcPart, 0, rawMsg.Length - 2);
            lrcByte = rawMsg[rawMsg.Length - 1];
            calculatedLRC = Utility.GetLRC(lrcPart);
            return calculatedLRC == lrcByte;
        }

        /// <summary>
        /// The response code is the two ASCII characters at offsets 5 and 6. GetResponseMessage
        /// takes it as input.
        /// </summary>
        internal static string GetResponseCode(byte[] msg)
        {
            byte[] responseArr = new byte[2];
            Array.Copy(msg, 5, responseArr, 0, 2);
            return Encoding.ASCII.GetString(responseArr);
        }

        /// <summary>
        /// The serial is 3 packed-BCD bytes at offset 82, which decode to 6 digits.
        /// </summary>
        internal static string GetSerialId(byte[] msg)
        {
            byte[] tSerial = new byte[3];
            Array.Copy(msg, 82, tSerial, 0, 3);
            return Utility.BCDToString2(tSerial, 0, 6, true);
        }

        /// <summary>
        /// The terminal ID is 8 ASCII bytes at offset 71. Null bytes are not stripped here, unlike
        /// in the two-argument overload.
        /// </summary>
        internal static string GetTerminalID(byte[] msg)
        {
            byte[] tIdArr = new byte[8];
            Array.Copy(msg, 71, tIdArr, 0, 8);
            return Encoding.ASCII.GetString(tIdArr);
        }

        /// <summary>
        /// The amount is 8 packed-BCD bytes (16 digits) at offset 33, with leading zeros trimmed.
        /// For example, 00…00 12 34 50 gives "123450". An all-zero amount gives an empty string.
        /// </summary>
        internal static string GetAuthAmount(byte[] msg)
        {
            byte[] amountArr = new byte[8];
            Array.Copy(msg, 33, amountArr, 0, 8);
            return Utility.BCDToString2(amountArr, 0, 16, true).TrimStart('0');
        }

        /// <summary>
        /// The trace number is 6 ASCII bytes at offset 27.
        /// </summary>
        internal static string GetTraceNumber(byte[] msg)
        {
            byte[] traceNumberArr = new byte[6];
            Array.Copy(msg, 27, traceNumberArr, 0, 6);
            return Encoding.ASCII.GetString(traceNumberArr);
        }

        /// <summary>
        /// Reads the 20-byte card number field, at offset 4 for 0x89 frames or offset 51 for 0x92
        /// frames. Keeps the leading run of ASCII digits, so "6037991234567890\0\0\0\0" becomes 16
        /// digits.
        /// </summary>
        internal static string GetPAN(MessageState messageState, byte[] msg)
        {
            string pan = string.Empty;
            string panString = string.Empty;
            byte[] panArr = new byte[20];

            switch (messageState)
            {
                case MessageState.Msg0x89:
                    Array.Copy(msg, 4, panArr, 0, 20);
                    panString = Encoding.ASCII.GetString(panArr);
                    break;
                case MessageState.Msg0x92:
                    Array.Copy(msg, 51, panArr, 0, 20);
                    panString = Encoding.ASCII.GetString(panArr);
                    break;
            }





            // The loop stops at the first non-digit. Padding after the number is therefore
            // dropped, and the count of digits read ends up in i.
            int i = 0;
            for (; i < panString.Length; i++)
                if (char.IsDigit(panString[i]))
                    pan += panString[i];
                else
                {
                    break;
                }

            // If not even the first character is a digit, the 20 raw bytes are returned as
            // uppercase hex with no separators (40 characters). Other message states never fill
            // panArr, so they also land here, with the hex of the zero-filled buffer.
            if (i == 0)
            {

                pan = BitConverter.ToString(panArr);
                pan = pan.Replace("-", string.Empty);

            }
            return pan;
        }

        /// <summary>
        /// Reads the terminal ID from 0x89 frames only. Any other state, or a frame shorter than 42
        /// bytes, returns an empty string.
        /// </summary>
        internal static string GetTerminalID(MessageState messageState, byte[] msg)
        {
            string tId = string.Empty;
            byte[] tIdArr = new byte[9];
            if (msg.Length < 42) return "";
            switch (messageState)
            {
                case MessageState.Msg0x89:
                    // Copies 8 bytes from offset 34 into a 9-byte buffer. The ninth byte stays
                    // zero, and it is removed along with any other null bytes by the Replace
                    // below.
                    Array.Copy(msg, 34, tIdArr, 0, 8);
                    tId = Encoding.ASCII.GetString(tIdArr);
                    if (tId.Contains("\0"))
                        tId = tId.Replace("\0", "");
                    break;
                case MessageState.Msg0x92:

                    break;
            }
            return tId;
        }

        /// <summary>
        /// Serializes receipt lines into one string. It starts with the item count, then for each
        /// item gives the alignment digit and receipt-type digit, a 3-digit zero-padded item
        /// length, the item text, and a 3-digit value length plus value, or "000" when Value is
        /// null. For example, item "Tel" with no value adds the alignment digit, the type digit,
        /// then "003Tel000".
        /// </summary>
        internal static string CreatePrintMessage(List<PrintItemResult> printList)
        {
            string msg = string.Empty;
            if (printList == null)
                return string.Empty;
            // The count is written without padding, so 10 or more items take two characters.
            msg += printList.Count;
            foreach (PrintItemResult item in printList)
            {
                msg += (int)item.Alignment;
                msg += (int)item.ReceiptType;

                // Pipe characters are replaced by spaces in the caller's own items, because the
                // objects in the list are modified in place. Item must not be null.
                item.Item = item.Item.Replace('|', ' ');
                if (item.Value != null)
                    item.Value = item.Value.Replace('|', ' ');

                // Pads the length to three digits, so 5 becomes "005" and 42 becomes "042". A
                // length of 1000 or more would need four digits, but such a message is always over
                // 350 characters and is rejected below.
                if (item.Item.Length.ToString().Length == 1)
                    msg += "00";
                else if (item.Item.Length.ToString().Length == 2)
                    msg += "0";
                msg += item.Item.Length;
                msg += item.Item;
                if (item.Value == null)
                {
                    msg += "000";
                }
                else
                {
                    if (item.Value.Length.ToString().Length == 1)
                        msg += "00";
                    else if (item.Value.Length.ToString().Length == 2)
                        msg += "0";
                    msg += item.Value.Length;
                    msg += item.Value;
                }
            }
            // Output over 350 characters is replaced by the literal "ERROR" rather than being
            // truncated.
            if (msg.Length > 350)
                return "ERROR";
            return msg;
        }

        /// <summary>
        /// Parses XML whose root's children are print items. Each child element (item, value,
        /// alignment, receipttype, matched case-insensitively) fills one PrintItemResult appended
        /// to printItemResults. Null or empty input adds nothing and returns true.
        /// </summary>
        public static bool ConvertStringToPrintItemList(string printList, List<PrintItemResult> printItemResults)
        {
            if (!string.IsNullOrEmpty(printList))
            {
                try
                {
                    XmlDocument document = new XmlDocument();
                    // With no resolver, external DTDs and entities in the supplied XML are not
                    // fetched.
                    document.XmlResolver = null;
                    document.LoadXml(printList);
                    if (document.DocumentElement != null)
                    {
                        foreach (XmlNode printItem in document.DocumentElement.ChildNodes)
                        {
                            PrintItemResult printItemResult = new PrintItemResult();
                            foreach (XmlNode printItemProperty in printItem)
                            {
                                if (printItemProperty.Name.ToLower() == "item")
                                {
                                    printItemResult.Item = printItemProperty.InnerText;
                                }
                                else if (printItemProperty.Name.ToLower() == "value")
                                {
                                    printItemResult.Value = printItemProperty.InnerText;
                                }
                                else if (printItemProperty.Name.ToLower() == "alignment")
                                {
                                    // Alignment accepts a name (any case) or the digits 0, 1 and
                                    // 2. Any other text leaves the property at its default. The
                                    // same rule applies to the receipt type below.
                                    if (printItemProperty.InnerText.ToLower() == "right" ||
                                        printItemProperty.InnerText == "0")
                                        printItemResult.Alignment = Alignment.Right;
                                    else if (printItemProperty.InnerText.ToLower() == "left" ||
                                        printItemProperty.InnerText == "1")
                                        printItemResult.Alignment = Alignment.Left;
                                    else if (printItemProperty.InnerText.ToLower() == "center" ||
                                        printItemProperty.InnerText == "2")
                                        printItemResult.Alignment = Alignment.Center;
                                }
                                else if (printItemProperty.Name.ToLower() == "receipttype")
                                {
                                    if (printItemProperty.InnerText.ToLower() == "customer" ||
                                        printItemProperty.InnerText == "0")
                                        printItemResult.ReceiptType = ReceiptType.Customer;
                                    else if (printItemProperty.InnerText.ToLower() == "merchant" ||
                                        printItemProperty.InnerText == "1")
                                        printItemResult.ReceiptType = ReceiptType.Merchant;
                                    else if (printItemProperty.InnerText.ToLower() == "both" ||
                                        printItemProperty.InnerText == "2")
                                        printItemResult.ReceiptType = ReceiptType.Both;
                                }
                            }
                            printItemResults.Add(printItemResult);
                        }

                    }
                }
                catch (Exception)
                {
                    // Parse or property errors return false, but items appended before the failure
                    // stay in the caller's list.
                    return false;
                }

            }

            return true;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Resolves the log folder in this order: the cached value, then the application's LogPath
        /// appSetting, then the LogPath entry of the config file (appSettings child 2, value
        /// attribute), then the application base directory if that file can't be read. A successful
        /// result is cached for later calls.
        /// </summary>
        public static string LogPath
        {
            get
            {
                if (!string.IsNullOrEmpty(_logPath))
                    return _logPath;

                _logPath = ConfigurationManager.AppSettings["LogPath"];
                if (!string.IsNullOrEmpty(_logPath))
                    return _logPath;
                try
                {
                    string xmlContent = File.ReadAllText(_MainConfigPath);
                    XmlDocument configDocument = new XmlDocument();
                    configDocument.LoadXml(xmlContent);
                    _logPath = configDocument.DocumentElement.ChildNodes[1].ChildNodes[2].Attributes[1].Value;
                    return _logPath;
                }
                catch (Exception)
                {
                    _logPath = AppDomain.CurrentDomain.BaseDirectory;
                    return _logPath;
                }
            }
        }

        /// <summary>
        /// Reads MinimumAmount from the application's appSettings, not from the file above. A
        /// missing key returns 1000 without caching it. A value that does not parse leaves the
        /// field at 0, so 0 is returned and the key is read again next time.
        /// </summary>
        public static int MinimumAmount
        {
            get
            {
                if (_minimumAmount != 0)
                    return _minimumAmount;
                string minimum = ConfigurationManager.AppSettings["MinimumAmount"];
                if (minimum == null)
                    return 1000;
                else
                {
                    Int32.TryParse(ConfigurationManager.AppSettings["MinimumAmount"], out _minimumAmount);
                    return _minimumAmount;
                }
            }
        }
        #endregion

    }
}
