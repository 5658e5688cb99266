/*
 * Describes one priced line on a document by copying item details at the time of sale. Its gross,
 * discount and net amounts are derived from quantity, unit price and a percentage discount, each
 * rounded to cents half away from zero. It serializes as a fixed field sequence nested inside the
 * invoice stream.
 */
using System;
using System.IO;

namespace QuickLedger
{
    public sealed class DocumentLineItem
    {
        public string ItemId { get; set; } = "";
        public string Sku { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string Description { get; set; } = "";
        public string SelectedUom { get; set; } = "pcs";
        public string BaseUom { get; set; } = "pcs";

        public decimal Quantity { get; set; } = 1m;
        /// <summary>
        /// Kept separately from Quantity and not used in any amount below; pricing always
        /// multiplies Quantity by UnitPrice.
        /// </summary>
        public decimal BaseUomQuantity { get; set; } = 1m;
        public decimal UnitPrice { get; set; }
        public decimal LineDiscountPercent { get; set; }
        public bool IsTaxable { get; set; } = true;

        /// <summary>
        /// Example: a quantity of 2.5 at 4.99 gives 12.475, which rounds away from zero to 12.48.
        /// </summary>
        public decimal GrossAmount => Math.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Computed from the already rounded gross: 12.48 at 10 percent is 1.248, which rounds to
        /// 1.25, so LineTotal is 11.23 and always stays at two decimals.
        /// </summary>
        public decimal DiscountAmount => Math.Round(GrossAmount * (LineDiscountPercent / 100m), 2, MidpointRounding.AwayFromZero);
        public decimal LineTotal => GrossAmount - DiscountAmount;

        public void WriteTo(BinaryWriter w)
        {
            w.Write(ItemId ?? "");
            w.Write(Sku ?? "");
            w.Write(ItemName ?? "");
            w.Write(Description ?? "");
            w.Write(SelectedUom ?? "pcs");
            w.Write(BaseUom ?? "pcs");
            w.Write(Quantity);
            w.Write(BaseUomQuantity);
            w.Write(UnitPrice);
            w.Write(LineDiscountPercent);
            w.Write(IsTaxable);
        }

        public static DocumentLineItem ReadFrom(BinaryReader r)
        {
            return new DocumentLineItem
            {
                ItemId = r.ReadString(),
                Sku = r.ReadString(),
                ItemName = r.ReadString(),
                Description = r.ReadString(),
                SelectedUom = r.ReadString(),
                BaseUom = r.ReadString(),
                Quantity = r.ReadDecimal(),
                BaseUomQuantity = r.ReadDecimal(),
                UnitPrice = r.ReadDecimal(),
                LineDiscountPercent = r.ReadDecimal(),
                IsTaxable = r.ReadBoolean()
            };
        }
    }
}
