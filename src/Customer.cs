/*
 * Represents one customer account with contact, billing, credit and tax-exemption details, and
 * saves or loads it as a fixed sequence of binary fields. WriteTo and ReadFrom must list the same
 * fields in the same order and types, because nothing in the stream marks where one field ends and
 * the next begins.
 */
using System;
using System.IO;

namespace QuickLedger
{
    public sealed class Customer
    {
        /// <summary>
        /// A new customer gets a random GUID formatted as 32 hex digits without hyphens. ReadFrom
        /// replaces it with the stored value.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string ContactPerson { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public string BillingAddress { get; set; } = "";
        public string ShippingAddress { get; set; } = "";
        public int PaymentTermsDays { get; set; } = 30;
        public decimal CreditLimit { get; set; } = 10000m;
        /// <summary>
        /// Invoice.RecalculateTotals takes an exemption flag as a parameter and sets tax to zero
        /// when that flag is true.
        /// </summary>
        public bool TaxExempt { get; set; } = false;
        public string Notes { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

        public void WriteTo(BinaryWriter w)
        {
            w.Write(Id ?? "");
            w.Write(Code ?? "");
            w.Write(Name ?? "");
            w.Write(ContactPerson ?? "");
            w.Write(Phone ?? "");
            w.Write(Email ?? "");
            w.Write(BillingAddress ?? "");
            w.Write(ShippingAddress ?? "");
            w.Write(PaymentTermsDays);
            w.Write(CreditLimit);
            w.Write(TaxExempt);
            w.Write(Notes ?? "");
            w.Write(IsActive);
            // Only the tick count is stored, not the DateTimeKind, so ReadFrom restores the value
            // tagged as UTC.
            w.Write(CreatedUtc.Ticks);
        }

        public static Customer ReadFrom(BinaryReader r)
        {
            return new Customer
            {
                Id = r.ReadString(),
                Code = r.ReadString(),
                Name = r.ReadString(),
                ContactPerson = r.ReadString(),
                Phone = r.ReadString(),
                Email = r.ReadString(),
                BillingAddress = r.ReadString(),
                ShippingAddress = r.ReadString(),
                PaymentTermsDays = r.ReadInt32(),
                CreditLimit = r.ReadDecimal(),
                TaxExempt = r.ReadBoolean(),
                Notes = r.ReadString(),
                IsActive = r.ReadBoolean(),
                CreatedUtc = new DateTime(r.ReadInt64(), DateTimeKind.Utc)
            };
        }
    }
}
