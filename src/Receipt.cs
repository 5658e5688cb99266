/*
 * Holds one receipt (a sale, a return or a payment applied to invoices) and writes it to or reads
 * it from a binary stream. WriteTo emits the header fields, a count-prefixed allocation list, a
 * count-prefixed POS line list, then the totals and notes. ReadFrom consumes that same sequence,
 * so the two methods must change together. Nested items handle their own fields through their
 * WriteTo and ReadFrom.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuickLedger
{
    /// <summary>
    /// Records money charged or received, whether final sale/return (POS),
    /// payment against a purchase, or payment against a sales invoice.
    /// </summary>
    public sealed class Receipt
    {
        /// <summary>
        /// Defaults to a new GUID in "N" form, which is 32 hex digits with no hyphens. ReadFrom
        /// replaces it with the stored value.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ReceiptNumber { get; set; } = "";
        public ReceiptType Type { get; set; }
        public string CustomerId { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public DateTime ReceiptDate { get; set; } = DateTime.Now;
        public string PaymentMethod { get; set; } = "Check";     // Cash, Check, Wire Transfer, Credit Card, etc.
        public string ReferenceNumber { get; set; } = "";        // check number, wire ref, etc.

        // Payments applied to invoices:
        public List<InvoicePaymentAllocation> Allocations { get; set; } = new();
        // Point-of-sale line items:
        public List<DocumentLineItem> PosLines { get; set; } = new();

        public decimal Subtotal { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal ShippingAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string Notes { get; set; } = "";

        public void WriteTo(BinaryWriter w)
        {
            // Null strings are written as empty, so after a round trip a null reads back as "".
            w.Write(Id ?? ""); w.Write(ReceiptNumber ?? "");
            // Stored as the enum's int value, so renumbering ReceiptType members changes how saved
            // data is read.
            w.Write((int)Type);
            w.Write(CustomerId ?? ""); w.Write(CustomerName ?? "");
            // Only Ticks are saved, so the DateTimeKind is lost and ReadFrom returns Unspecified.
            w.Write(ReceiptDate.Ticks); w.Write(PaymentMethod ?? ""); w.Write(ReferenceNumber ?? "");
            // Each count prefix tells ReadFrom how many items follow.
            w.Write(Allocations.Count);
            foreach (var a in Allocations) a.WriteTo(w);
            w.Write(PosLines.Count);
            foreach (var l in PosLines) l.WriteTo(w);
            // The totals are saved exactly as set and are not recomputed from the lines.
            w.Write(Subtotal); w.Write(DiscountAmount); w.Write(TaxAmount);
            w.Write(ShippingAmount); w.Write(TotalAmount); w.Write(Notes ?? "");
        }

        public static Receipt ReadFrom(BinaryReader r)
        {
            var rcpt = new Receipt
            {
                Id = r.ReadString(), ReceiptNumber = r.ReadString(),
                Type = (ReceiptType)r.ReadInt32(),
                CustomerId = r.ReadString(), CustomerName = r.ReadString(),
                ReceiptDate = new DateTime(r.ReadInt64()),
                PaymentMethod = r.ReadString(), ReferenceNumber = r.ReadString(),
            };
            // The stored count becomes the list capacity, and a negative value makes the List
            // constructor throw.
            int n = r.ReadInt32();
            rcpt.Allocations = new List<InvoicePaymentAllocation>(n);
            for (int i = 0; i < n; i++) rcpt.Allocations.Add(InvoicePaymentAllocation.ReadFrom(r));
            n = r.ReadInt32();
            rcpt.PosLines = new List<DocumentLineItem>(n);
            for (int i = 0; i < n; i++) rcpt.PosLines.Add(DocumentLineItem.ReadFrom(r));
            rcpt.Subtotal = r.ReadDecimal(); rcpt.DiscountAmount = r.ReadDecimal();
            rcpt.TaxAmount = r.ReadDecimal(); rcpt.ShippingAmount = r.ReadDecimal();
            rcpt.TotalAmount = r.ReadDecimal(); rcpt.Notes = r.ReadString();
            return rcpt;
        }
    }
}
