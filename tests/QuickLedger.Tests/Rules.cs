/*
 * Exercises the model and the store directly, without the form: invoice totals and status, unit
 * conversion, stock checks and deductions, payment allocation, aging, indexed search, document
 * numbering and log replay. Tests that need data open a store on a fresh temp folder through
 * Open.FreshDb, which holds the same seeded customers, invoices and items that the form tests see.
 * Totals tests build invoices in memory, call RecalculateTotals with an AppSettings and the
 * tax-exempt flag, and read the results from the same object.
 */
namespace QuickLedger.Tests;

/// <summary>The rules the jobs rest on: totals, units, stock, payments, aging, search, numbering and the log.</summary>
public class Rules
{
    /// <summary>
    /// Builds a line with only the fields that totals read.
    /// </summary>
    private static DocumentLineItem Line(decimal quantity, decimal price, bool taxable, decimal discountPercent = 0m) =>
        new() { Quantity = quantity, UnitPrice = price, IsTaxable = taxable, LineDiscountPercent = discountPercent };

    /// <summary>
    /// A taxable 100 with 10% off (90) plus an untaxed 110 gives a subtotal of 200, with shipping
    /// of 10 and a tax rate of 6.625%.
    /// </summary>
    private static Invoice TwoLineInvoice()
    {
        var invoice = new Invoice { TaxRatePercent = 6.625m, ShippingAmount = 10m };
        invoice.Lines.Add(Line(1m, 100m, taxable: true, discountPercent: 10m));
        invoice.Lines.Add(Line(1m, 110m, taxable: false));
        return invoice;
    }

    [Fact]
    public void InvoiceTotals_LineAndInvoiceDiscountsPercentageOrFixedCappedAtSubtotal()
    {
        var settings = new AppSettings();
        var line = Line(3m, 1.335m, taxable: true, discountPercent: 15m);
        // 3 × 1.335 = 4.005 rounds up to 4.01, so halves round away from zero; 15% of that is
        // 0.60, which leaves 3.41.
        Assert.Equal((4.01m, 0.60m, 3.41m), (line.GrossAmount, line.DiscountAmount, line.LineTotal));

        var invoice = TwoLineInvoice();
        invoice.InvoiceDiscountValue = 10m;
        invoice.RecalculateTotals(settings, false);
        // Percent is the default mode, so 10% of 200 is 20; the tax base shrinks in proportion, 90
        // to 81, and 81 × 6.625% = 5.37; 200 − 20 + 5.37 + 10 = 195.37.
        Assert.Equal((200m, 20m, 5.37m, 195.37m), (invoice.Subtotal, invoice.InvoiceDiscountAmount, invoice.TaxAmount, invoice.TotalAmount));

        invoice.InvoiceDiscountMode = DiscountMode.FixedAmount;
        invoice.InvoiceDiscountValue = 500m;
        invoice.RecalculateTotals(settings, false);
        // A fixed 500 is capped at the 200 subtotal, which leaves nothing to tax and only the 10
        // of shipping.
        Assert.Equal((200m, 0m, 10m), (invoice.InvoiceDiscountAmount, invoice.TaxAmount, invoice.TotalAmount));

        settings.EnableDiscounts = false;
        invoice.RecalculateTotals(settings, false);
        // With discounts off the value is ignored: 200 + 5.96 tax on the 90 + 10 = 215.96.
        Assert.Equal((0m, 215.96m), (invoice.InvoiceDiscountAmount, invoice.TotalAmount));
    }

    [Fact]
    public void InvoiceTotals_TaxOnTaxableLinesShippingOnlyWithBothFlagsAndNoneWhenExempt()
    {
        var settings = new AppSettings { TaxAppliesToShipping = true };
        var invoice = TwoLineInvoice();

        invoice.RecalculateTotals(settings, false);
        // Shipping joins the tax base: (90 + 10) × 6.625% = 6.625, which rounds to 6.63, and 200 +
        // 6.63 + 10 = 216.63.
        Assert.Equal((6.63m, 216.63m), (invoice.TaxAmount, invoice.TotalAmount));

        settings.EnableShipping = false;
        invoice.RecalculateTotals(settings, false);
        // Turning shipping off zeroes the amount itself, so the tax drops back to 90 × 6.625% =
        // 5.96.
        Assert.Equal((5.96m, 0m, 205.96m), (invoice.TaxAmount, invoice.ShippingAmount, invoice.TotalAmount));

        invoice.RecalculateTotals(settings, customerTaxExempt: true);
        // An exempt customer pays no tax, and the total is the bare 200.
        Assert.Equal((0m, 200m), (invoice.TaxAmount, invoice.TotalAmount));

        settings.EnableTax = false;
        invoice.RecalculateTotals(settings, false);
        // Turning tax off zeroes it even for a customer who is not exempt.
        Assert.Equal(0m, invoice.TaxAmount);
    }

    [Fact]
    public void InvoiceStatus_FollowsAmountPaidAndLeavesVoidAndDraftUntouched()
    {
        var settings = new AppSettings { EnableTax = false, EnableShipping = false };
        var invoice = new Invoice();
        invoice.Lines.Add(Line(1m, 100m, taxable: false));
        // StatusWhenPaid sets the amount paid, recalculates and reads the status that the
        // recalculation chose.
        InvoiceStatus StatusWhenPaid(decimal paid)
        {
            invoice.AmountPaid = paid;
            invoice.RecalculateTotals(settings, false);
            return invoice.Status;
        }

        Assert.Equal(InvoiceStatus.Open, StatusWhenPaid(0m));
        Assert.Equal(InvoiceStatus.Partial, StatusWhenPaid(40m));
        Assert.Equal(60m, invoice.BalanceDue);
        // Paying 150 on a 100 total gives Paid with a balance of zero, not a negative one.
        Assert.Equal(InvoiceStatus.Paid, StatusWhenPaid(150m));
        Assert.Equal(0m, invoice.BalanceDue);

        invoice.Status = InvoiceStatus.Void;
        // Void survives recalculation and reports no balance, no days past due and the Paid
        // bucket.
        Assert.Equal(InvoiceStatus.Void, StatusWhenPaid(0m));
        Assert.Equal((0m, 0, "Paid"), (invoice.BalanceDue, invoice.DaysPastDue, invoice.AgingBucket));
        invoice.Status = InvoiceStatus.Draft;
        // Draft is likewise not turned into Open.
        Assert.Equal(InvoiceStatus.Draft, StatusWhenPaid(0m));
    }

    [Fact]
    public void UnitConversion_ConvertsWithinAFamilyAndLeavesOtherFamiliesUnchanged()
    {
        // Results are rounded to four places, so 1 lb is 0.4536 kg.
        Assert.Equal(0.4536m, UnitOfMeasureEngine.ConvertQuantity(1m, "lb", "kg"));
        Assert.Equal(24m, UnitOfMeasureEngine.ConvertQuantity(2m, "dozen", "pcs"));
        // Prices convert the opposite way to quantities: a dozen costs 12 × 30 = 360, and a gram
        // costs 24.50 ÷ 1000 = 0.0245.
        Assert.Equal(360m, UnitOfMeasureEngine.ConvertUnitPrice(30m, "pcs", "dozen"));
        Assert.Equal(0.0245m, UnitOfMeasureEngine.ConvertUnitPrice(24.50m, "kg", "g"));

        // Across families, or with a unit such as bushel, the value comes back unchanged.
        Assert.Equal(5m, UnitOfMeasureEngine.ConvertQuantity(5m, "kg", "L"));
        Assert.Equal(5m, UnitOfMeasureEngine.ConvertUnitPrice(5m, "kg", "L"));
        Assert.Equal(5m, UnitOfMeasureEngine.ConvertQuantity(5m, "kg", "bushel"));

        // Any member of a family returns the whole family in a fixed order, and box returns only
        // itself.
        Assert.Equal(new[] { "pcs", "pair", "half-doz", "dozen" }, UnitOfMeasureEngine.GetCompatibleUnits("pair"));
        Assert.Equal(new[] { "box" }, UnitOfMeasureEngine.GetCompatibleUnits("box"));
        Assert.Equal(new[] { "g", "kg", "mg", "oz", "lb", "ton" }, UnitOfMeasureEngine.GetCompatibleUnits("kg"));
    }

    /// <summary>
    /// With blocking on, a sale that would take stock below zero is refused and changes nothing;
    /// with blocking off the same sale goes through and stock turns negative.
    /// </summary>
    [Fact]
    public void Stock_InsufficientStockRefusesInvoiceAndPosSaleOnlyWhenBlockingIsOn()
    {
        var db = Open.FreshDb(out _);
        var scale = db.GetInventoryItemBySku("EQP-SCL-PCS")!;
        var settings = db.Settings;
        settings.PreventNegativeStock = true;
        db.SaveSettings(settings);
        // ForScales builds a new invoice, or a replacement for an existing one that is marked as
        // already deducted so the store gives its old quantities back.
        Invoice ForScales(decimal quantity, Invoice? existing = null)
        {
            var invoice = existing == null
                ? new Invoice { CustomerId = db.Customer("Bergen Artisan Bakery").Id }
                : new Invoice { Id = existing.Id, InvoiceNumber = existing.InvoiceNumber, CustomerId = existing.CustomerId, InventoryDeducted = true };
            invoice.Lines.Add(new DocumentLineItem { ItemId = scale.Id, SelectedUom = "pcs", Quantity = quantity });
            return invoice;
        }
        // Sales are in pairs, so each unit sold is 2 pcs of stock.
        Receipt SaleOfScales(decimal quantity)
        {
            var receipt = new Receipt();
            receipt.PosLines.Add(new DocumentLineItem { ItemId = scale.Id, SelectedUom = "pair", Quantity = quantity });
            return receipt;
        }

        db.SaveInvoice(ForScales(8m), out var error);
        Assert.StartsWith("Insufficient physical stock for [EQP-SCL-PCS]", error);
        // The refusal leaves stock at 7, the count at 3 and the invoice sequence unspent at 1004.
        Assert.Equal((7m, 3, 1004), (scale.StockOnHand, db.InvoiceCount, db.Settings.NextInvoiceSequence));

        // Lines of one item count together: 4 + 4 pcs, or 2 + 2 pairs, is over 7.
        var twoLines = ForScales(4m);
        twoLines.Lines.Add(new DocumentLineItem { ItemId = scale.Id, SelectedUom = "pcs", Quantity = 4m });
        db.SaveInvoice(twoLines, out error);
        Assert.StartsWith("Insufficient physical stock for [EQP-SCL-PCS]", error);
        var twoSales = SaleOfScales(2m);
        twoSales.PosLines.Add(new DocumentLineItem { ItemId = scale.Id, SelectedUom = "pair", Quantity = 2m });
        db.RecordDirectCashSaleReceipt(twoSales, out error);
        Assert.StartsWith("Insufficient physical stock for [EQP-SCL-PCS]", error);
        Assert.Equal((7m, 3, 1), (scale.StockOnHand, db.InvoiceCount, db.ReceiptCount));

        // Editing INV-1003 first returns its earlier 3 scales (7 + 3 = 10), so a new 10 fits and
        // leaves 0.
        db.SaveInvoice(ForScales(10m, db.Invoice("INV-1003")), out error);
        Assert.Null(error);
        Assert.Equal(0m, scale.StockOnHand);

        db.RecordDirectCashSaleReceipt(SaleOfScales(1m), out error);
        // One pair needs 2 pcs, and none are left.
        Assert.StartsWith("Insufficient physical stock for [EQP-SCL-PCS]", error);
        Assert.Equal(1, db.ReceiptCount);

        settings.PreventNegativeStock = false;
        db.SaveSettings(settings);
        db.RecordDirectCashSaleReceipt(SaleOfScales(1m), out error);
        Assert.Null(error);
        // 0 − 2 = −2.
        Assert.Equal(-2m, scale.StockOnHand);
    }

    /// <summary>
    /// A draft takes no stock, and voiding a deducted invoice gives its deduction back and clears
    /// the flag.
    /// </summary>
    [Fact]
    public void Stock_DraftDeductsNothingAndVoidingGivesTheDeductionBack()
    {
        var db = Open.FreshDb(out _);
        var oil = db.GetInventoryItemBySku("OIL-EVOO-L")!;
        var draft = new Invoice { CustomerId = db.Customer("Bergen Artisan Bakery").Id, Status = InvoiceStatus.Draft };
        draft.Lines.Add(new DocumentLineItem { ItemId = oil.Id, SelectedUom = "L", Quantity = 5m, UnitPrice = 13.5m });
        db.SaveInvoice(draft, out _);
        Assert.Equal((95m, false), (oil.StockOnHand, draft.InventoryDeducted));

        var stored = db.Invoice("INV-1003");
        var voided = new Invoice { Id = stored.Id, InvoiceNumber = stored.InvoiceNumber, CustomerId = stored.CustomerId, InventoryDeducted = true, Status = InvoiceStatus.Void, Lines = stored.Lines.ToList() };
        db.SaveInvoice(voided, out _);

        // INV-1003's 20 L of oil come back, and the voided invoice drops out of the open list.
        Assert.Equal((95m + 20m, false), (oil.StockOnHand, voided.InventoryDeducted));
        Assert.DoesNotContain(db.GetOpenInvoices(), i => i.Id == stored.Id);
    }

    /// <summary>
    /// A payment above the balance is cut to the balance, and the receipt keeps only the amount
    /// applied.
    /// </summary>
    [Fact]
    public void Payment_PartialLeavesBalanceAndOverpaymentIsCappedAtTheTotal()
    {
        var db = Open.FreshDb(out _);
        var invoice = db.Invoice("INV-1002");
        Receipt Pay(decimal amount)
        {
            var receipt = new Receipt { CustomerId = invoice.CustomerId };
            receipt.Allocations.Add(new InvoicePaymentAllocation { InvoiceId = invoice.Id, AppliedAmount = amount });
            db.RecordInvoicePaymentReceipt(receipt, out _);
            return receipt;
        }

        Pay(100m);
        // 581.54 − 100 = 481.54 still due.
        Assert.Equal((InvoiceStatus.Partial, 481.54m), (invoice.Status, invoice.BalanceDue));
        var over = Pay(1000m);
        Assert.Equal((InvoiceStatus.Paid, 581.54m, 0m), (invoice.Status, invoice.AmountPaid, invoice.BalanceDue));

        // The receipt keeps what was applied, so deleting it leaves the first payment standing.
        Assert.Equal(481.54m, over.TotalAmount);
        db.DeleteReceipt(over.Id, out _);
        // Deleting the second receipt removes only its 481.54, so 100 stays paid.
        Assert.Equal((InvoiceStatus.Partial, 100m), (invoice.Status, invoice.AmountPaid));
    }

    /// <summary>
    /// Due dates fall at 15:00, so only whole days count; each limit (30, 60, 90) stays in the
    /// lower bucket, and invoices not yet due show 0 days and Current.
    /// </summary>
    [Fact]
    public void Aging_BucketsAndDaysPastDueCountWholeDaysWithInclusiveLimits()
    {
        var expected = new (int DaysOverdue, string Bucket)[]
        {
            (-5, "Current"), (0, "Current"), (1, "1 - 30 Days"), (30, "1 - 30 Days"), (31, "31 - 60 Days"),
            (60, "31 - 60 Days"), (61, "61 - 90 Days"), (90, "61 - 90 Days"), (91, "90+ Days")
        };
        foreach (var (daysOverdue, bucket) in expected)
        {
            var invoice = new Invoice { TotalAmount = 10m, DueDate = DateTime.Today.AddDays(-daysOverdue).AddHours(15) };
            Assert.Equal((Math.Max(0, daysOverdue), bucket), (invoice.DaysPastDue, invoice.AgingBucket));
        }
    }

    [Fact]
    public void Search_PrefixFragmentSeveralTermsAndSubstringFallback()
    {
        var db = Open.FreshDb(out _);
        // Skus runs the indexed search with a limit of 50 and returns the SKUs in result order.
        string[] Skus(string query, bool activeOnly = true) => db.SearchInventoryIndexed(query, 50, activeOnly).Select(i => i.Sku).ToArray();

        // A word prefix ("colom"), a fragment inside a word ("lom") and several terms that must
        // all match ("dark choc") each find their item, and "ombia" is found too.
        Assert.Equal(new[] { "COF-COL-KG" }, Skus("colom"));
        Assert.Equal(new[] { "COF-COL-KG" }, Skus("lom"));
        Assert.Equal(new[] { "CHC-BEL-KG" }, Skus("dark choc"));
        Assert.Equal(new[] { "COF-COL-KG" }, Skus("ombia"));
        // All terms must match one item, and no item holds both saffron and olive.
        Assert.Empty(Skus("saffron olive"));

        var oil = db.GetInventoryItemBySku("OIL-EVOO-L")!;
        oil.IsActive = false;
        db.UpsertInventoryItem(oil);
        // An inactive item is skipped unless activeOnly is false.
        Assert.Empty(Skus("olive"));
        Assert.Equal(new[] { "OIL-EVOO-L" }, Skus("olive", activeOnly: false));

        Assert.Equal(new[] { "Bergen Artisan Bakery" }, db.SearchCustomersIndexed("berg").Select(c => c.Name));
    }

    /// <summary>
    /// Invoices use their own sequence, while payment and POS receipts share one, so after RCP-7000
    /// the sale is POS-7001.
    /// </summary>
    [Fact]
    public void Numbering_InvoiceReceiptAndPosNumbersComeFromTheSettingsSequences()
    {
        var db = Open.FreshDb(out var dir);
        var settings = db.Settings;
        (settings.NextInvoiceSequence, settings.NextReceiptSequence) = (2000, 7000);
        db.SaveSettings(settings);

        var invoice = new Invoice { CustomerId = db.Customer("Bergen Artisan Bakery").Id };
        invoice.Lines.Add(Line(1m, 10m, taxable: false));
        db.SaveInvoice(invoice, out _);
        var payment = new Receipt();
        payment.Allocations.Add(new InvoicePaymentAllocation { InvoiceId = invoice.Id, AppliedAmount = 5m });
        db.RecordInvoicePaymentReceipt(payment, out _);
        var sale = new Receipt();
        sale.PosLines.Add(Line(1m, 3m, taxable: false));
        db.RecordDirectCashSaleReceipt(sale, out _);

        Assert.Equal(("INV-2000", "RCP-7000", "POS-7001"), (invoice.InvoiceNumber, payment.ReceiptNumber, sale.ReceiptNumber));
        // A new store over the same folder reads the advanced sequences back, so they were saved
        // to disk.
        var reopened = new QuickLedgerIndexedDb(dir);
        Assert.Equal((2001, 7002), (reopened.Settings.NextInvoiceSequence, reopened.Settings.NextReceiptSequence));
    }

    [Fact]
    public void Log_ReplayStopsAtATornRecordAndKeepsWhatCameBefore()
    {
        var db = Open.FreshDb(out var dir);
        db.UpsertCustomer(new Customer { Name = "Kept Before The Tear" });
        // Bytes that do not form a complete record are appended after the good frame.
        File.AppendAllText(db.WalFilePath, "QLWL\u0004torn");

        var reopened = new QuickLedgerIndexedDb(dir);

        Assert.Contains(reopened.GetAllCustomers(), c => c.Name == "Kept Before The Tear");
        // Replay keeps the one whole frame and stops at the torn tail.
        Assert.Equal(1, reopened.PendingWalFrames);

        // What is saved after the tear is found on the next start.
        reopened.UpsertCustomer(new Customer { Name = "Saved After The Tear" });
        // A write made after the tear must still be replayed by the next store.
        Assert.Contains(new QuickLedgerIndexedDb(dir).GetAllCustomers(), c => c.Name == "Saved After The Tear");
    }
}
