/*
 * Stores a stock item with its pricing, fractional stock level, reorder point and unit-of-measure
 * category. It also builds a one-line text used for display and search. Like the other records, it
 * writes and reads its fields by position, so WriteTo and ReadFrom must change together.
 */
using System;
using System.IO;

namespace QuickLedger
{
    public sealed class InventoryItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Sku { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "General";
        public string Description { get; set; } = "";

        public UomCategory MeasureCategory { get; set; }
        public string BaseUom { get; set; } = "pcs";
        
        public decimal UnitCost { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal StockOnHand { get; set; }
        public decimal ReorderPoint { get; set; } = 5m;
        
        public bool IsTaxable { get; set; } = true;
        public bool IsActive { get; set; } = true;
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Formatting follows the current culture: N2 always shows two decimals, and C2 uses the
        /// culture's currency symbol rather than AppSettings.CurrencySymbol. Example: Sku A1, Name
        /// Bolt, 12.5 pcs at 0.4 shows as [A1] Bolt (12.50 pcs avail @ $0.40/pcs) under a US
        /// culture.
        /// </summary>
        public string DisplaySearchText =>
            $"[{Sku}] {Name} ({StockOnHand:N2} {BaseUom} avail @ {UnitPrice:C2}/{BaseUom})";

        public void WriteTo(BinaryWriter w)
        {
            w.Write(Id ?? "");
            w.Write(Sku ?? "");
            w.Write(Name ?? "");
            w.Write(Category ?? "");
            w.Write(Description ?? "");
            // The category enum is written as its integer value and restored by a cast in
            // ReadFrom.
            w.Write((int)MeasureCategory);
            w.Write(BaseUom ?? "pcs");
            w.Write(UnitCost);
            w.Write(UnitPrice);
            w.Write(StockOnHand);
            w.Write(ReorderPoint);
            w.Write(IsTaxable);
            w.Write(IsActive);
            // Only the ticks are stored, and ReadFrom marks the restored value as UTC.
            w.Write(UpdatedUtc.Ticks);
        }

        public static InventoryItem ReadFrom(BinaryReader r)
        {
            return new InventoryItem
            {
                Id = r.ReadString(),
                Sku = r.ReadString(),
                Name = r.ReadString(),
                Category = r.ReadString(),
                Description = r.ReadString(),
                MeasureCategory = (UomCategory)r.ReadInt32(),
                BaseUom = r.ReadString(),
                UnitCost = r.ReadDecimal(),
                UnitPrice = r.ReadDecimal(),
                StockOnHand = r.ReadDecimal(),
                ReorderPoint = r.ReadDecimal(),
                IsTaxable = r.ReadBoolean(),
                IsActive = r.ReadBoolean(),
                UpdatedUtc = new DateTime(r.ReadInt64(), DateTimeKind.Utc)
            };
        }
    }
}
