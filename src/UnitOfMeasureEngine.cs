/*
 * Holds a fixed, case-insensitive table of unit codes grouped into four categories, each unit
 * carrying a factor to its category's standard unit, and answers lookups and conversions from it.
 * Category and compatibility queries list unit choices, while ConvertQuantity and ConvertUnitPrice
 * scale values through the standard unit by multiplying and dividing by the two factors. Each
 * conversion returns its input unchanged when a code is null, unknown or from another category,
 * instead of throwing. Converted results are rounded to four decimal places, midpoint away from
 * zero. Nothing here alters the table after its initializer, so calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuickLedger
{
    /// <summary>
    /// Conversions and compatibility lists never cross these categories; Quantity also serves as
    /// the fallback category for blank or unknown codes.
    /// </summary>
    public enum UomCategory
    {
        Quantity,
        Weight,
        Volume,
        Length
    }

    public static class UnitOfMeasureEngine
    {
        /// <summary>
        /// One table entry; FactorToStandard is how many standard units one of this unit equals,
        /// e.g. dozen is 12 pcs and kg is 1000 g.
        /// </summary>
        private sealed class UnitDef
        {
            public string Code { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public UomCategory Category { get; set; }
            public decimal FactorToStandard { get; set; } // Factor to the category's standard unit (for conversion)
        }

        /// <summary>
        /// Keyed with OrdinalIgnoreCase, so "KG", "kg" and "Kg" find the same entry; pack, box and
        /// case carry factor 1, so converting between them and pcs leaves the number unchanged.
        /// </summary>
        private static readonly Dictionary<string, UnitDef> Units = new(StringComparer.OrdinalIgnoreCase)
        {
            // Quantity (standard: pcs)
            { "pcs", new UnitDef { Code = "pcs", DisplayName = "Pieces (pcs)", Category = UomCategory.Quantity, FactorToStandard = 1m } },
            { "pair", new UnitDef { Code = "pair", DisplayName = "Pair (2 pcs)", Category = UomCategory.Quantity, FactorToStandard = 2m } },
            { "half-doz", new UnitDef { Code = "half-doz", DisplayName = "Half Dozen (6)", Category = UomCategory.Quantity, FactorToStandard = 6m } },
            { "dozen", new UnitDef { Code = "dozen", DisplayName = "Dozen (12 pcs)", Category = UomCategory.Quantity, FactorToStandard = 12m } },
            { "pack", new UnitDef { Code = "pack", DisplayName = "Pack", Category = UomCategory.Quantity, FactorToStandard = 1m } },
            { "box", new UnitDef { Code = "box", DisplayName = "Box", Category = UomCategory.Quantity, FactorToStandard = 1m } },
            { "case", new UnitDef { Code = "case", DisplayName = "Case", Category = UomCategory.Quantity, FactorToStandard = 1m } },

            // Weight (standard: g)
            { "g", new UnitDef { Code = "g", DisplayName = "Grams (g)", Category = UomCategory.Weight, FactorToStandard = 1m } },
            { "kg", new UnitDef { Code = "kg", DisplayName = "Kilograms (kg)", Category = UomCategory.Weight, FactorToStandard = 1000m } },
            { "mg", new UnitDef { Code = "mg", DisplayName = "Milligrams (mg)", Category = UomCategory.Weight, FactorToStandard = 0.001m } },
            { "oz", new UnitDef { Code = "oz", DisplayName = "Ounces (oz)", Category = UomCategory.Weight, FactorToStandard = 28.349523125m } },
            { "lb", new UnitDef { Code = "lb", DisplayName = "Pounds (lb)", Category = UomCategory.Weight, FactorToStandard = 453.59237m } },
            { "ton", new UnitDef { Code = "ton", DisplayName = "Short Ton (2000 lb)", Category = UomCategory.Weight, FactorToStandard = 907184.74m } },

            // Volume (standard: mL)
            { "mL", new UnitDef { Code = "mL", DisplayName = "Milliliters (mL)", Category = UomCategory.Volume, FactorToStandard = 1m } },
            { "L", new UnitDef { Code = "L", DisplayName = "Liters (L)", Category = UomCategory.Volume, FactorToStandard = 1000m } },
            { "fl_oz", new UnitDef { Code = "fl_oz", DisplayName = "Fluid Ounces", Category = UomCategory.Volume, FactorToStandard = 29.5735295625m } },
            { "gal", new UnitDef { Code = "gal", DisplayName = "US Gallon (gal)", Category = UomCategory.Volume, FactorToStandard = 3785.411784m } },

            // Length (standard: m, for completeness)
            { "m", new UnitDef { Code = "m", DisplayName = "Meters (m)", Category = UomCategory.Length, FactorToStandard = 1m } },
            { "cm", new UnitDef { Code = "cm", DisplayName = "Centimeters (cm)", Category = UomCategory.Length, FactorToStandard = 0.01m } },
            { "in", new UnitDef { Code = "in", DisplayName = "Inches (in)", Category = UomCategory.Length, FactorToStandard = 0.0254m } },
            { "ft", new UnitDef { Code = "ft", DisplayName = "Feet (ft)", Category = UomCategory.Length, FactorToStandard = 0.3048m } },
            { "yd", new UnitDef { Code = "yd", DisplayName = "Yards (yd)", Category = UomCategory.Length, FactorToStandard = 0.9144m } }
        };

        /// <summary>
        /// Codes come back as spelled in the initializer, not as callers typed them.
        /// </summary>
        public static string[] GetAllUnitCodes() => Units.Keys.ToArray();

        public static string[] GetUnitsForCategory(UomCategory category) =>
            Units.Values.Where(u => u.Category == category).Select(u => u.Code).ToArray();

        public static UomCategory GetCategoryForUnit(string? uom)
        {
            // Trims before lookup; null, blank or unknown codes are reported as Quantity rather
            // than as missing.
            if (string.IsNullOrWhiteSpace(uom) || !Units.TryGetValue(uom.Trim(), out var def))
                return UomCategory.Quantity;
            return def.Category;
        }

        /// <summary>Returns units compatible with the given base unit (same convertible family).</summary>
        public static string[] GetCompatibleUnits(string? baseUom)
        {
            // An unknown code is echoed back trimmed as the only choice and a blank one becomes
            // pcs, so the result always holds at least one entry.
            if (string.IsNullOrWhiteSpace(baseUom) || !Units.TryGetValue(baseUom.Trim(), out var baseDef))
                return new[] { string.IsNullOrWhiteSpace(baseUom) ? "pcs" : baseUom.Trim() };

            if (baseDef.Category == UomCategory.Quantity)
            {
                // Item quantity UOMs are interchangeable counts: expose full quantity family in UI/import.
                if (baseDef.Code.Equals("pcs", StringComparison.OrdinalIgnoreCase)
                    || baseDef.Code.Equals("pair", StringComparison.OrdinalIgnoreCase)
                    || baseDef.Code.Equals("half-doz", StringComparison.OrdinalIgnoreCase)
                    || baseDef.Code.Equals("dozen", StringComparison.OrdinalIgnoreCase))
                {
                    // The same four codes in this order whichever of them was passed, e.g. dozen
                    // also yields pcs.
                    return new[] { "pcs", "pair", "half-doz", "dozen" };
                }
                // pack, box and case get only themselves, in the table's spelling, even though the
                // conversion methods would treat each as 1 pcs.
                return new[] { baseDef.Code };
            }

            // Weight, Volume and Length offer every unit of their category, including the base
            // unit itself.
            return Units.Values
                .Where(u => u.Category == baseDef.Category)
                .Select(u => u.Code)
                .ToArray();
        }

        /// <summary>Converts quantity from one UOM to another within the same category.</summary>
        public static decimal ConvertQuantity(decimal quantity, string? fromUom, string? toUom)
        {
            // Case-insensitive match, and two nulls also count as equal; this early return skips
            // rounding.
            if (string.Equals(fromUom, toUom, StringComparison.OrdinalIgnoreCase)) return quantity;
            // Unlike GetCategoryForUnit, codes are not trimmed here, so " kg" misses the table and
            // the quantity comes back unchanged.
            if (!Units.TryGetValue(fromUom ?? "", out var from) || !Units.TryGetValue(toUom ?? "", out var to))
                return quantity;
            // Cross-category pairs such as kg to L come back unconverted rather than rejected.
            if (from.Category != to.Category) return quantity;
            // Goes through the standard unit: 3 dozen to pcs is 3 × 12 / 1 = 36; 1 lb to kg is
            // 453.59237 / 1000 = 0.45359237, rounded to 0.4536.
            return Math.Round(quantity * from.FactorToStandard / to.FactorToStandard, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Converts a price defined per BaseUom into a price defined per SelectedUom (same category).
        /// E.g. price 30/pcs, selected dozen -> 360/dozen.
        /// </summary>
        public static decimal ConvertUnitPrice(decimal baseUnitPrice, string? baseUom, string? selectedUom)
        {
            if (string.Equals(baseUom, selectedUom, StringComparison.OrdinalIgnoreCase)) return baseUnitPrice;
            if (!Units.TryGetValue(baseUom ?? "", out var fromUnit) || !Units.TryGetValue(selectedUom ?? "", out var toUnit))
                return baseUnitPrice;
            if (fromUnit.Category != toUnit.Category) return baseUnitPrice;
            // Opposite direction to ConvertQuantity: a price per base unit is multiplied by how
            // many base units one selected unit holds. 30 per pcs to dozen gives factor 12 / 1 =
            // 12 and 360; 5 per kg to g gives 1 / 1000 and 0.005.
            var factor = toUnit.FactorToStandard / fromUnit.FactorToStandard;
            return Math.Round(baseUnitPrice * factor, 4, MidpointRounding.AwayFromZero);
        }
    }
}
