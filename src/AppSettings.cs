/*
 * Holds application-wide configuration and moves it to and from a binary stream. It covers company
 * details printed on documents, the tax, discount and shipping switches, the currency symbol and
 * the next invoice and receipt sequence numbers. WriteTo and ReadFrom together define one format
 * with no field names or tags, so each value is identified only by its position. A field added,
 * removed or reordered in one method must change the same way in the other, or every later value
 * is read from the wrong bytes.
 */
using System.IO;

namespace QuickLedger
{
    public sealed class AppSettings
    {
        // Tax does not apply to shipping charges unless explicitly configured.
        public bool TaxAppliesToShipping { get; set; } = false;
        public DiscountMode DefaultDiscountMode { get; set; } = DiscountMode.Percentage;
        public bool PreventNegativeStock { get; set; }

        public string CompanyName { get; set; } = "Example Trading Company";
        public string CompanyAddress { get; set; } = "1 Example Street, Sampletown";
        public string CompanyPhone { get; set; } = "(000) 555-0100";
        public string CompanyEmail { get; set; } = "billing@company.example";
        public string InvoiceFooterNote { get; set; } = "Thank you for your business! Please include your invoice number on your check or wire transfer.";
        public bool EnableTax { get; set; } = true;
        public string TaxLabel { get; set; } = "Sales Tax";
        /// <summary>
        /// A percentage, not a fraction: 6.625 here means 6.625 percent.
        /// </summary>
        public decimal DefaultTaxRatePercent { get; set; } = 6.625m;
        public bool EnableDiscounts { get; set; } = true;
        public bool EnableLineItemDiscounts { get; set; } = true;
        public bool EnableShipping { get; set; } = true;
        public decimal DefaultShippingAmount { get; set; } = 0.00m;
        public string CurrencySymbol { get; set; } = "$";
        /// <summary>
        /// The document counters are written and read with the rest of the settings, so their
        /// current values are saved and loaded along with them.
        /// </summary>
        public int NextInvoiceSequence { get; set; } = 1001;
        public int NextReceiptSequence { get; set; } = 5001;

        /// <summary>
        /// Null strings are replaced before writing, so the writer never receives null. Most become
        /// empty, while TaxLabel and CurrencySymbol fall back to their property defaults.
        /// </summary>
        public void WriteTo(BinaryWriter w)
        {
            w.Write(CompanyName ?? "");
            w.Write(CompanyAddress ?? "");
            w.Write(CompanyPhone ?? "");
            w.Write(CompanyEmail ?? "");
            w.Write(InvoiceFooterNote ?? "");
            w.Write(EnableTax);
            w.Write(TaxLabel ?? "Sales Tax");
            w.Write(DefaultTaxRatePercent);
            w.Write(TaxAppliesToShipping);
            w.Write(EnableDiscounts);
            w.Write(EnableLineItemDiscounts);
            // The enum is written as its underlying int, and ReadFrom turns it back into the enum
            // with a plain cast.
            w.Write((int)DefaultDiscountMode);
            w.Write(EnableShipping);
            w.Write(DefaultShippingAmount);
            w.Write(PreventNegativeStock);
            w.Write(CurrencySymbol ?? "$");
            w.Write(NextInvoiceSequence);
            w.Write(NextReceiptSequence);
        }

        /// <summary>
        /// Object initializer assignments run in source order, which keeps these reads in step with
        /// the write order. If the stream ends early, BinaryReader throws EndOfStreamException.
        /// </summary>
        public static AppSettings ReadFrom(BinaryReader r)
        {
            return new AppSettings
            {
                CompanyName = r.ReadString(),
                CompanyAddress = r.ReadString(),
                CompanyPhone = r.ReadString(),
                CompanyEmail = r.ReadString(),
                InvoiceFooterNote = r.ReadString(),
                EnableTax = r.ReadBoolean(),
                TaxLabel = r.ReadString(),
                DefaultTaxRatePercent = r.ReadDecimal(),
                TaxAppliesToShipping = r.ReadBoolean(),
                EnableDiscounts = r.ReadBoolean(),
                EnableLineItemDiscounts = r.ReadBoolean(),
                DefaultDiscountMode = (DiscountMode)r.ReadInt32(),
                EnableShipping = r.ReadBoolean(),
                DefaultShippingAmount = r.ReadDecimal(),
                PreventNegativeStock = r.ReadBoolean(),
                CurrencySymbol = r.ReadString(),
                NextInvoiceSequence = r.ReadInt32(),
                NextReceiptSequence = r.ReadInt32()
            };
        }
    }
}
