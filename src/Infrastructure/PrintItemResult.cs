/*
 * Describes one receipt line: a label and value, their alignment and the receipt type the line
 * belongs to.
 */
namespace Telbebex.Pc2Pos.Infrastructure
{
    public class PrintItemResult
    {
        #region [ Properties ]

        public string Item { get; set; }
        public string Value { get; set; }
        public Alignment Alignment { get; set; }
        public ReceiptType ReceiptType { get; set; }

        #endregion

        public PrintItemResult(string item, string value, Alignment alignment, ReceiptType receiptType)
        {
            this.Item = item;
            this.Value = value;
            this.Alignment = alignment;
            this.ReceiptType = receiptType;
        }

        /// <summary>
        /// Leaves both strings null and both enums at their zero value until the properties are
        /// set.
        /// </summary>
        public PrintItemResult()
        { }
    }
}
