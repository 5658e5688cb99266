/*
 * Fixed named choices for invoice status, discount modes and receipt kinds.
 */
namespace QuickLedger
{
    public enum InvoiceStatus { Draft, Open, Partial, Paid, Void }
    public enum DiscountMode { Percentage, FixedAmount }
    public enum ReceiptType { InvoicePayment, DirectCashSale }
}
