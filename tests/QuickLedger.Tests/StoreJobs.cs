/*
 * Tests the ledger store's confirmation-path jobs: deleting an invoice, paying an invoice in full,
 * compacting, backing up and restoring, and reopening from disk. Each test opens its own store
 * with Open.FreshDb on a seeded folder. Some tests open a second QuickLedgerIndexedDb on the same
 * folder, to show that a change reached the files and not just memory.
 */
namespace QuickLedger.Tests;

/// <summary>
/// The jobs whose form path ends in a confirmation, tested through the store calls that path
/// makes, on a freshly seeded data folder.
/// </summary>
public class StoreJobs
{
    [Fact]
    public void DeleteInvoice_RemovesItAndReturnsTheStockItDeducted()
    {
        var db = Open.FreshDb(out _);
        var invoice = db.Invoice("INV-1003");

        Assert.True(db.DeleteInvoice(invoice.Id, out var error));

        Assert.Null(error);
        Assert.Null(db.GetInvoiceById(invoice.Id));
        // Expected stock is written as a sum: the level left after the invoice, plus the quantity
        // the deletion gives back.
        Assert.Equal(7m + 3m, db.GetInventoryItemBySku("EQP-SCL-PCS")!.StockOnHand);
        Assert.Equal(95m + 20m, db.GetInventoryItemBySku("OIL-EVOO-L")!.StockOnHand);
        Assert.Equal(2, db.OpenInvoiceCount);
        // Deleting the same id a second time takes the not-found path: it returns false and sets
        // the error text.
        Assert.False(db.DeleteInvoice(invoice.Id, out error));
        Assert.Equal("Invoice not found.", error);
    }

    [Fact]
    public void CompleteInvoice_RecordsReceiptForTheWholeBalanceAndMarksItPaid()
    {
        var db = Open.FreshDb(out _);
        var invoice = db.Invoice("INV-1001");
        var receipt = new Receipt { CustomerId = invoice.CustomerId, CustomerName = invoice.CustomerName };
        // A single allocation of the whole BalanceDue is what should bring the balance to zero and
        // move the status to Paid.
        receipt.Allocations.Add(new InvoicePaymentAllocation { InvoiceId = invoice.Id, InvoiceNumber = invoice.InvoiceNumber, AppliedAmount = invoice.BalanceDue });

        db.RecordInvoicePaymentReceipt(receipt, out var error);

        Assert.Null(error);
        // The store assigns the receipt number from the next sequence, after the seeded RCP-5001.
        Assert.Equal("RCP-5002", receipt.ReceiptNumber);
        Assert.Equal(467.37m, receipt.TotalAmount);
        Assert.Equal(InvoiceStatus.Paid, invoice.Status);
        Assert.Equal(0m, invoice.BalanceDue);
        Assert.DoesNotContain(db.GetOpenInvoices(), i => i.Id == invoice.Id);
    }

    [Fact]
    public void DatabaseMaintenance_CompactsBacksUpAndRestores()
    {
        var db = Open.FreshDb(out var dir);
        db.UpsertCustomer(new Customer { Name = "Before Backup" });
        // An upsert is written to the WAL file, so the file exists before compaction.
        Assert.True(File.Exists(db.WalFilePath));

        db.CompactSnapshot();
        Assert.False(File.Exists(db.WalFilePath));
        // Compaction folds the log into the snapshot, so both the log file and the pending frame
        // count are cleared.
        Assert.Equal(0, db.PendingWalFrames);

        string backup = Path.Combine(dir, "backup.qldb");
        db.BackupDatabaseTo(backup);
        db.UpsertCustomer(new Customer { Name = "After Backup" });
        // These two changes come after the backup, so the restore must undo both of them.
        db.DeleteInvoice(db.Invoice("INV-1002").Id, out _);
        db.RestoreDatabaseFrom(backup);

        Assert.Equal(new[] { "Before Backup" }, db.GetAllCustomers().Select(c => c.Name).Where(n => n.EndsWith("Backup")));
        Assert.Equal(3, db.InvoiceCount);
        // A fresh instance on the same folder shows that the restore was written to disk.
        Assert.Equal(3, new QuickLedgerIndexedDb(dir).InvoiceCount);

        // A file that is not a backup is refused and the data stays.
        string notABackup = Path.Combine(dir, "notes.qldb");
        File.WriteAllText(notABackup, "not a backup");
        Assert.Throws<InvalidDataException>(() => db.RestoreDatabaseFrom(notABackup));
        Assert.Contains(new QuickLedgerIndexedDb(dir).GetAllCustomers(), c => c.Name == "Before Backup");
    }

    [Fact]
    public void Persistence_ReopenRestoresEveryChangeFromSnapshotPlusLog()
    {
        var db = Open.FreshDb(out var dir);
        var bergen = db.Customer("Bergen Artisan Bakery");
        var flour = db.GetInventoryItemBySku("FLR-ORG-LB")!;
        var invoice = new Invoice { CustomerId = bergen.Id, CustomerName = bergen.Name, TaxRatePercent = 6.625m };
        // 50 kg at 3.5274 gives 176.37 with no tax, because the line is not taxable; the stock
        // falls by 110.2311 in the item's stock unit.
        invoice.Lines.Add(new DocumentLineItem { ItemId = flour.Id, Sku = flour.Sku, SelectedUom = "kg", Quantity = 50m, UnitPrice = 3.5274m, IsTaxable = false });
        db.SaveInvoice(invoice, out _);
        var receipt = new Receipt { CustomerId = bergen.Id };
        receipt.Allocations.Add(new InvoicePaymentAllocation { InvoiceId = invoice.Id, InvoiceNumber = invoice.InvoiceNumber, AppliedAmount = 50m });
        db.RecordInvoicePaymentReceipt(receipt, out _);
        db.DeleteCustomer(db.Customer("Walk-In Cash Customer").Id, out _);
        var settings = db.Settings;
        settings.TaxLabel = "VAT";
        db.SaveSettings(settings);

        var reopened = new QuickLedgerIndexedDb(dir);

        // Pending frames above zero mean this state was rebuilt by replaying the log over the
        // snapshot.
        Assert.True(reopened.PendingWalFrames > 0);
        var saved = reopened.Invoice("INV-1004");
        Assert.Equal((176.37m, 50m, InvoiceStatus.Partial), (saved.TotalAmount, saved.AmountPaid, saved.Status));
        Assert.Equal(820m - 110.2311m, reopened.GetInventoryItemBySku("FLR-ORG-LB")!.StockOnHand);
        // Receipts are listed newest first.
        Assert.Equal(new[] { "RCP-5002", "RCP-5001" }, reopened.GetAllReceipts().Select(r => r.ReceiptNumber));
        Assert.Equal(3, reopened.CustomerCount);
        // One saved invoice (INV-1004) and one receipt (RCP-5002) move the sequences on to 1005
        // and 5003.
        Assert.Equal(("VAT", 1005, 5003), (reopened.Settings.TaxLabel, reopened.Settings.NextInvoiceSequence, reopened.Settings.NextReceiptSequence));
    }
}
