/*
 * Models an invoice and its payment state: header fields, a list of line items, and totals. The
 * totals are plain stored properties that only change when RecalculateTotals runs, and that method
 * also moves the status between Open, Partial and Paid. Balance, days overdue and the aging bucket
 * are computed on every read from the stored totals, the due date and today's date. The invoice
 * serializes as a line count followed by each line. The allocation class records how much of a
 * payment was applied to one invoice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuickLedger
{
    public sealed class Invoice
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string InvoiceNumber { get; set; } = "";
        public string CustomerId { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public DateTime InvoiceDate { get; set; } = DateTime.Today;
        /// <summary>
        /// The default due date is a fixed 30 days after today, independent of any customer's
        /// payment terms.
        /// </summary>
        public DateTime DueDate { get; set; } = DateTime.Today.AddDays(30);
        public InvoiceStatus Status { get; set; } = InvoiceStatus.Open;

        public List<DocumentLineItem> Lines { get; set; } = new();

        public decimal Subtotal { get; set; }
        public DiscountMode InvoiceDiscountMode { get; set; } = DiscountMode.Percentage;
        /// <summary>
        /// Holds either a percentage or a currency amount, depending on InvoiceDiscountMode.
        /// InvoiceDiscountAmount holds the resulting money value.
        /// </summary>
        public decimal InvoiceDiscountValue { get; set; }
        public decimal InvoiceDiscountAmount { get; set; }

        public decimal TaxRatePercent { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal ShippingAmount { get; set; }
        public decimal TotalAmount { get; set; }

        public decimal AmountPaid { get; set; }
        public string Notes { get; set; } = "";
        public bool InventoryDeducted { get; set; } = false;

        /// <summary>
        /// Void and Draft invoices owe nothing, and overpayment clamps to zero: a total of 100 with
        /// 120 paid gives 0.
        /// </summary>
        public decimal BalanceDue => Status == InvoiceStatus.Void || Status == InvoiceStatus.Draft ? 0 : Math.Max(0, TotalAmount - AmountPaid);

        public int DaysPastDue
        {
            get
            {
                if (BalanceDue <= 0 || Status == InvoiceStatus.Void || Status == InvoiceStatus.Draft) return 0;
                // Comparing dates only ignores the time of day. A due date of yesterday gives 1,
                // and a future due date gives a negative value that is clamped to 0.
                int diff = (DateTime.Today - DueDate.Date).Days;
                return Math.Max(0, diff);
            }
        }

        public string AgingBucket
        {
            get
            {
                if (BalanceDue <= 0) return "Paid";
                // Day 30 past due still counts as 1 - 30 Days, and day 31 starts 31 - 60 Days. A
                // due date of today or later is Current.
                int days = (DateTime.Today - DueDate.Date).Days;
                if (days <= 0) return "Current";
                if (days <= 30) return "1 - 30 Days";
                if (days <= 60) return "31 - 60 Days";
                if (days <= 90) return "61 - 90 Days";
                return "90+ Days";
            }
        }

        /// <summary>
        /// The steps run in a fixed order: subtotal from line totals, then the invoice discount,
        /// then tax on the discounted taxable portion plus optional shipping, then shipping cleared
        /// when disabled, then the grand total, then the status. Callers must run this after
        /// changing lines, discount, tax rate, shipping or payment, because the stored totals are
        /// not refreshed any other way.
        /// </summary>
        public void RecalculateTotals(AppSettings settings, bool customerTaxExempt)
        {
            Subtotal = Lines.Sum(l => l.LineTotal);

            if (settings.EnableDiscounts && InvoiceDiscountValue > 0)
            {
                if (InvoiceDiscountMode == DiscountMode.Percentage)
                {
                    InvoiceDiscountAmount = Math.Round(Subtotal * (InvoiceDiscountValue / 100m), 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // A fixed discount cannot exceed the subtotal: 100 off a subtotal of 80 gives
                    // 80.
                    InvoiceDiscountAmount = Math.Min(Subtotal, Math.Round(InvoiceDiscountValue, 2, MidpointRounding.AwayFromZero));
                }
            }
            else
            {
                InvoiceDiscountAmount = 0;
            }

            decimal postLineDiscountBase = Math.Max(0, Subtotal - InvoiceDiscountAmount);
            // Spreads the invoice discount over the lines in proportion, so only the taxable share
            // of the discount reduces the taxable base. A subtotal of 200 less 20 gives 0.9, which
            // turns 150 of taxable lines into 135. A zero subtotal uses 1 to avoid dividing by
            // zero.
            decimal ratioMultiplier = (Subtotal > 0) ? (postLineDiscountBase / Subtotal) : 1.0m;

            if (settings.EnableTax && !customerTaxExempt && TaxRatePercent > 0)
            {
                decimal taxableLineBase = Math.Round(Lines.Where(l => l.IsTaxable).Sum(l => l.LineTotal) * ratioMultiplier, 2, MidpointRounding.AwayFromZero);
                decimal shippingTaxBase = settings.TaxAppliesToShipping && settings.EnableShipping ? ShippingAmount : 0;
                decimal totalTaxableBase = taxableLineBase + shippingTaxBase;

                // Continuing the example with 10 of taxed shipping at 6.625 percent: a base of 145
                // gives 9.60625, rounded to 9.61.
                TaxAmount = Math.Round(totalTaxableBase * (TaxRatePercent / 100m), 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                TaxAmount = 0;
            }

            if (!settings.EnableShipping)
            {
                ShippingAmount = 0;
            }

            // With the figures above: 180 + 9.61 + 10 = 199.61.
            TotalAmount = postLineDiscountBase + TaxAmount + ShippingAmount;

            if (Status != InvoiceStatus.Void && Status != InvoiceStatus.Draft)
            {
                // A zero total never becomes Paid, and a zero or negative payment leaves the
                // invoice Open. Void and Draft invoices are never changed here.
                if (AmountPaid >= TotalAmount && TotalAmount > 0) Status = InvoiceStatus.Paid;
                else if (AmountPaid > 0 && AmountPaid < TotalAmount) Status = InvoiceStatus.Partial;
                else Status = InvoiceStatus.Open;
            }
        }

        /// <summary>
        /// Totals are written as stored, not recalculated. The line count is written before the
        /// lines so ReadFrom knows how many to read back.
        /// </summary>
        public void WriteTo(BinaryWriter w)
        {
            w.Write(Id ?? "");
            w.Write(InvoiceNumber ?? "");
            w.Write(CustomerId ?? "");
            w.Write(CustomerName ?? "");
            w.Write(InvoiceDate.Ticks);
            w.Write(DueDate.Ticks);
            w.Write((int)Status);
            w.Write(Lines.Count);
            foreach (var line in Lines) line.WriteTo(w);
            w.Write(Subtotal);
            w.Write((int)InvoiceDiscountMode);
            w.Write(InvoiceDiscountValue);
            w.Write(InvoiceDiscountAmount);
            w.Write(TaxRatePercent);
            w.Write(TaxAmount);
            w.Write(ShippingAmount);
            w.Write(TotalAmount);
            w.Write(AmountPaid);
            w.Write(Notes ?? "");
            w.Write(InventoryDeducted);
        }

        public static Invoice ReadFrom(BinaryReader r)
        {
            var inv = new Invoice
            {
                Id = r.ReadString(),
                InvoiceNumber = r.ReadString(),
                CustomerId = r.ReadString(),
                CustomerName = r.ReadString(),
                InvoiceDate = new DateTime(r.ReadInt64()),
                DueDate = new DateTime(r.ReadInt64()),
                Status = (InvoiceStatus)r.ReadInt32()
            };
            int lineCount = r.ReadInt32();
            inv.Lines = new List<DocumentLineItem>(lineCount);
            for (int i = 0; i < lineCount; i++) inv.Lines.Add(DocumentLineItem.ReadFrom(r));
            inv.Subtotal = r.ReadDecimal();
            inv.InvoiceDiscountMode = (DiscountMode)r.ReadInt32();
            inv.InvoiceDiscountValue = r.ReadDecimal();
            inv.InvoiceDiscountAmount = r.ReadDecimal();
            inv.TaxRatePercent = r.ReadDecimal();
            inv.TaxAmount = r.ReadDecimal();
            inv.ShippingAmount = r.ReadDecimal();
            inv.TotalAmount = r.ReadDecimal();
            inv.AmountPaid = r.ReadDecimal();
            inv.Notes = r.ReadString();
            inv.InventoryDeducted = r.ReadBoolean();
            return inv;
        }
    }

    public sealed class InvoicePaymentAllocation
    {
        public string InvoiceId { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public decimal AppliedAmount { get; set; }

        public void WriteTo(BinaryWriter w)
        {
            w.Write(InvoiceId ?? "");
            w.Write(InvoiceNumber ?? "");
            w.Write(AppliedAmount);
        }

        public static InvoicePaymentAllocation ReadFrom(BinaryReader r)
        {
            return new InvoicePaymentAllocation
            {
                InvoiceId = r.ReadString(),
                InvoiceNumber = r.ReadString(),
                AppliedAmount = r.ReadDecimal()
            };
        }
    }
}
