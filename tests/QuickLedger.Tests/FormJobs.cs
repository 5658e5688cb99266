/*
 * Drives MainForm end to end over the data it seeds on start, one job per test: start-up,
 * invoicing, payments, cash sales, history filters, inventory, customers, receivables, the summary
 * banner, reports, settings, persistence and shortcut keys. Every test opens a fresh form through
 * Open.FreshForm, which wipes the QuickLedgerData folder beside the exe and sets en-US, so seeded
 * numbers and dollar formats are the same on each run. Controls are set and private handlers
 * called by name, then the store behind the form, reached as _db, is read to see what was saved.
 * Because all tests share that one folder, the assembly turns off parallel test runs.
 */
using System.Globalization;

namespace QuickLedger.Tests;

/// <summary>
/// The jobs whose work lives in MainForm, driven under Xvfb along paths that open no MessageBox
/// or dialog. Where the program saves only after a confirmation, the test hands the form's own
/// draft to the store as that handler does.
/// </summary>
public class FormJobs
{
    /// <summary>
    /// Checks the state right after start: the window title, the tab order that later tests index
    /// by number, the data file created in the folder, and the seeded 3 invoices, 1 receipt, 4
    /// customers and 7 items.
    /// </summary>
    [Fact]
    public void Start_OpensBannerAndSevenTabsOverSeededDataFolder()
    {
        using var form = Open.FreshForm();

        Assert.Equal("ClearLedger", form.Text);
        Assert.Equal(new[] { "Invoices", "Receipts", "Inventory", "Customer Management", "Accounts Receivable", "Reports", "Settings" },
            form.Get<TabControl>("_mainTabs").TabPages.Cast<TabPage>().Select(t => t.Text));
        Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuickLedgerData", "quickledger_data.qldb")));
        // History lists INV-1003 first, so tests that need a particular invoice look its row up by
        // number instead of assuming a position.
        Assert.Equal(new[] { "INV-1003", "INV-1001", "INV-1002" }, form.Get<DataGridView>("_allInvoicesGrid").Column("Number"));
        Assert.Equal(new[] { "RCP-5001" }, form.Get<DataGridView>("_allReceiptsGrid").Column("Number"));
        Assert.Equal(4, form.Get<DataGridView>("_customersGrid").Rows.Count);
        Assert.Equal(7, form.Get<DataGridView>("_inventoryGrid").Rows.Count);
        // Open A/R is the sum of the three open balances shown per customer in the A/R test:
        // 786.61 + 581.54 + 467.37 = 1,835.52.
        Assert.Equal("SUMMARY • OPEN A/R\n$1,835.52 (3 open)", form.Get<Label>("_kpiOpenArLabel").Text);
    }

    /// <summary>
    /// Picking lb for an item stocked in kg converts the unit price at once, and the totals label
    /// follows each later control change without a separate recalculation call.
    /// </summary>
    [Fact]
    public void CreateInvoice_ConvertsUnitTotalsLiveAndSavesNextNumberDeductingBaseStock()
    {
        using var form = Open.FreshForm();
        var db = form.Db();

        form.Get<ComboBox>("_invCustomerCombo").Pick("Tri-State");
        form.Get<ComboBox>("_invSearchableItemCombo").Pick("[CHC-BEL-KG]");
        form.Get<ComboBox>("_invLineUomCombo").SelectedItem = "lb";
        // The gram price of 0.0245 in the POS test puts this item at 24.50 per kg, and 24.50 ×
        // 0.45359 ≈ 11.1130 per lb.
        Assert.Equal(11.1130m, form.Get<NumericUpDown>("_invLinePriceNum").Value);
        form.Get<NumericUpDown>("_invLineQtyNum").Value = 10m;
        form.Get<NumericUpDown>("_invLineDiscPercentNum").Value = 10m;
        form.Call("OnAddInvoiceLineClicked", null, EventArgs.Empty);
        form.Get<ComboBox>("_invDiscountModeCombo").SelectedItem = "$";
        form.Get<NumericUpDown>("_invDiscountValNum").Value = 5m;
        form.Get<NumericUpDown>("_invShippingNum").Value = 12m;
        // Traced: 10 × 11.1130 = 111.13, less 10% (11.11) gives 100.02; the $5 fixed discount
        // leaves 95.02, and the 6.30 tax is charged on that 95.02, not on 100.02 or on the
        // shipping; 95.02 + 6.30 + 12.00 = 113.32.
        Assert.StartsWith("Subtotal: $100.02   |   Discount: -$5.00   |   Sales Tax: $6.30   |   Shipping: $12.00   |   TOTAL: $113.32",
            form.Get<Label>("_invTotalsSummaryLabel").Text);

        // The number is filled in by the save, one past the seeded INV-1003, and a null error is
        // what shows the save went through.
        var invoice = (Invoice)form.Call("BuildDraftInvoiceFromForm")!;
        db.SaveInvoice(invoice, out var error);

        Assert.Null(error);
        Assert.Equal("INV-1004", invoice.InvoiceNumber);
        Assert.Equal(113.32m, db.GetInvoiceById(invoice.Id)!.TotalAmount);
        // Stock is kept in the item's base unit, kg, so 10 lb comes off the seeded 62.25 as 4.5359
        // kg.
        Assert.Equal(62.25m - 4.5359m, db.GetInventoryItemBySku("CHC-BEL-KG")!.StockOnHand);

        // A SKU typed after an earlier pick adds that item at its own price and unit.
        var search = form.Get<ComboBox>("_invSearchableItemCombo");
        search.Pick("[SPC-SAF-OZ]");
        search.Type("FLR-ORG-LB");
        form.Call("OnAddInvoiceLineClicked", null, EventArgs.Empty);
        var typed = form.Get<List<DocumentLineItem>>("_currentInvoiceLines").Last();
        // The typed line carries FLR-ORG-LB's own SKU, unit and price, not the saffron pick still
        // held in the combo, and it comes in not taxable.
        Assert.Equal(("FLR-ORG-LB", "lb", db.GetInventoryItemBySku("FLR-ORG-LB")!.UnitPrice, false), (typed.Sku, typed.SelectedUom, typed.UnitPrice, typed.IsTaxable));
    }

    /// <summary>
    /// Double-clicking a history row loads that invoice into the builder in update mode; after one
    /// quantity and one price are edited, a line is removed and the customer is switched, saving
    /// keeps the same number and count and rebalances stock against the earlier deduction.
    /// </summary>
    [Fact]
    public void EditInvoice_LoadsIntoBuilderEditsAndRemovesLinesAndUpdateRebalancesStock()
    {
        using var form = Open.FreshForm();
        var db = form.Db();
        var history = form.Get<DataGridView>("_allInvoicesGrid");
        var lines = form.Get<DataGridView>("_invLinesGrid");

        // The row index is looked up by invoice number because history is not sorted by number.
        form.Call("OnInvoiceHistoryRowDoubleClicked", history, new DataGridViewCellEventArgs(0, Array.IndexOf(history.Column("Number"), "INV-1003")));
        Assert.Equal("Update", form.Get<Button>("_saveInvBtn").Text);
        Assert.Equal(new[] { "EQP-SCL-PCS", "OIL-EVOO-L" }, lines.Column("Sku"));

        // The cell value is set directly, and then the end-edit handler is called, which is where
        // the grid text is read back into the line list.
        lines.Rows[0].Cells["Qty"].Value = "5";
        form.Call("OnInvoiceLinesGridCellEndEdit", lines, new DataGridViewCellEventArgs(lines.Columns["Qty"].Index, 0));
        // A decimal comma, where the culture writes one, is read as the decimal point.
        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        lines.Rows[0].Cells["Price"].Value = "12,5";
        form.Call("OnInvoiceLinesGridCellEndEdit", lines, new DataGridViewCellEventArgs(lines.Columns["Price"].Index, 0));
        // Culture goes back to en-US before the assertions that read grid text, so the quantity
        // below is compared as "5.000" with a point.
        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        Assert.Equal(12.5m, form.Get<List<DocumentLineItem>>("_currentInvoiceLines")[0].UnitPrice);
        Application.DoEvents();
        lines.CurrentCell = lines.Rows[1].Cells["Sku"];
        // The first item of the lines grid's context menu removes the line under the current cell,
        // here the OIL-EVOO-L line in row 1.
        lines.ContextMenuStrip.Items[0].PerformClick();
        // Only the scale line is left, and its quantity is shown to three decimals.
        Assert.Equal(new[] { "5.000" }, lines.Column("Qty"));
        // Tri-State is looked up before the customer switch so its invoice list can be checked for
        // emptiness after the save.
        var triState = db.Customer("Tri-State Grocers Corp");
        form.Get<ComboBox>("_invCustomerCombo").Pick("Bergen");

        var invoice = (Invoice)form.Call("BuildDraftInvoiceFromForm")!;
        db.SaveInvoice(invoice, out var error);

        Assert.Null(error);
        Assert.Equal("INV-1003", invoice.InvoiceNumber);
        Assert.Empty(db.GetAllInvoices(triState.Id));
        Assert.Contains(invoice, db.GetOpenInvoices(db.Customer("Bergen Artisan Bakery").Id));
        // Still 3 invoices: the update replaces INV-1003 instead of adding one.
        Assert.Equal(3, db.InvoiceCount);
        // The old deduction is given back before the new one is taken: the scales go 7 + 3 − 5,
        // and the removed oil line returns its 20 L, so oil goes from 95 to 115.
        Assert.Equal(7m + 3m - 5m, db.GetInventoryItemBySku("EQP-SCL-PCS")!.StockOnHand);
        Assert.Equal(95m + 20m, db.GetInventoryItemBySku("OIL-EVOO-L")!.StockOnHand);

        // Resetting leaves edit mode, so the button reads Create again and the lines grid is
        // emptied.
        form.Call("ResetInvoiceBuilder");
        Assert.Equal("Create", form.Get<Button>("_saveInvBtn").Text);
        Assert.Empty(lines.Column("Sku"));
    }

    /// <summary>
    /// The search box and the status filter act on history as soon as they change; "bergen" in
    /// lower case still finds Bergen's INV-1002, and the box is cleared first so it does not narrow
    /// the status result.
    /// </summary>
    [Fact]
    public void FindInvoices_SearchBoxAndStatusFilterNarrowTheSavedList()
    {
        using var form = Open.FreshForm();
        var history = form.Get<DataGridView>("_allInvoicesGrid");

        form.Get<TextBox>("_invHistorySearchBox").Text = "bergen";
        Assert.Equal(new[] { "INV-1002" }, history.Column("Number"));

        form.Get<TextBox>("_invHistorySearchBox").Text = "";
        form.Get<ComboBox>("_invHistoryStatusFilterCombo").SelectedItem = "Partial";
        Assert.Equal(new[] { "INV-1001" }, history.Column("Number"));
    }

    /// <summary>
    /// A second Bergen invoice, due in ten days for 100 untaxed, is saved through the store so the
    /// lump sum has two open invoices to spread over.
    /// </summary>
    [Fact]
    public void ReceivePayment_ListsOpenInvoicesAndAutoAllocatesLumpSumInListOrder()
    {
        using var form = Open.FreshForm();
        var db = form.Db();
        var bergen = db.Customer("Bergen Artisan Bakery");
        var later = new Invoice { CustomerId = bergen.Id, CustomerName = bergen.Name, DueDate = DateTime.Today.AddDays(10) };
        later.Lines.Add(new DocumentLineItem { ItemName = "Delivery", Quantity = 1m, UnitPrice = 100m, IsTaxable = false });
        db.SaveInvoice(later, out _);
        // Views are refreshed so the invoice saved through the store reaches the receipts tab's
        // lists.
        form.Call("RefreshAllViews");

        form.Get<ComboBox>("_recCustomerCombo").Pick("Bergen");
        var open = form.Get<DataGridView>("_recOpenInvoicesGrid");
        // The older INV-1002 is listed before the new INV-1004.
        Assert.Equal(new[] { "INV-1002", "INV-1004" }, open.Column("InvoiceNum"));
        form.Get<NumericUpDown>("_recLumpSumNum").Value = 600m;
        form.Call("OnAutoAllocatePaymentClicked", null, EventArgs.Empty);
        // Auto-allocation fills invoices in list order: 600 pays INV-1002's full 581.54, and the
        // remaining 18.46 goes to INV-1004.
        Assert.Equal(new[] { "581.54", "18.46" }, open.Column("PayNow"));

        var receipt = new Receipt { CustomerId = bergen.Id, CustomerName = bergen.Name };
        receipt.Allocations.Add(new InvoicePaymentAllocation { InvoiceId = db.Invoice("INV-1002").Id, InvoiceNumber = "INV-1002", AppliedAmount = 581.54m });
        receipt.Allocations.Add(new InvoicePaymentAllocation { InvoiceId = later.Id, InvoiceNumber = "INV-1004", AppliedAmount = 18.46m });
        // Recording takes the next receipt number after the seeded RCP-5001 and updates the
        // invoices held by the store, which is why the local later object shows Partial.
        db.RecordInvoicePaymentReceipt(receipt, out var error);
        form.Call("RefreshAllViews");

        Assert.Null(error);
        Assert.Equal("RCP-5002", receipt.ReceiptNumber);
        Assert.Equal(InvoiceStatus.Paid, db.Invoice("INV-1002").Status);
        Assert.Equal(InvoiceStatus.Partial, later.Status);
        // INV-1002 is paid off and leaves the open list, while INV-1004 stays open with 81.54 due.
        Assert.Equal(new[] { "INV-1004" }, open.Column("InvoiceNum"));

        // A receipt with no allocations is refused, with the reason returned in error.
        db.RecordInvoicePaymentReceipt(new Receipt { CustomerId = bergen.Id }, out error);
        Assert.Equal("Please allocate the payment to at least one open invoice.", error);
    }

    /// <summary>
    /// Switching to direct POS mode and picking grams turns the kg price into a per-gram price; 500
    /// g then gives the totals line, which changes again when a tax-exempt customer is picked.
    /// </summary>
    [Fact]
    public void PosCashSale_ConvertsUnitPriceTotalsWithTaxAndRecordsPosReceiptDeductingStock()
    {
        using var form = Open.FreshForm();
        var db = form.Db();

        form.Get<RadioButton>("_recModeDirectPosRadio").Checked = true;
        form.Get<ComboBox>("_posSearchableItemCombo").Pick("[CHC-BEL-KG]");
        form.Get<ComboBox>("_posUomCombo").SelectedItem = "g";
        Assert.Equal(0.0245m, form.Get<NumericUpDown>("_posPriceNum").Value);
        form.Get<NumericUpDown>("_posQtyNum").Value = 500m;
        form.Call("OnAddPosLineClicked", null, EventArgs.Empty);
        // 500 × 0.0245 = 12.25, plus 0.81 tax, gives 13.06.
        Assert.Equal("POS Subtotal: $12.25  |  Sales Tax: $0.81  |  TOTAL IMMEDIATE SALE: $13.06", form.Get<Label>("_posTotalLabel").Text);
        // Complete charges a tax-exempt customer no tax, and the totals line follows the pick.
        var exempt = db.Customer("Tri-State Grocers Corp");
        exempt.TaxExempt = true;
        // The exempt flag is saved to the store before the pick, so it is in place when the
        // customer combo changes.
        db.UpsertCustomer(exempt);
        form.Get<ComboBox>("_recCustomerCombo").Pick("Tri-State");
        Assert.Equal("POS Subtotal: $12.25  |  Sales Tax: $0.00  |  TOTAL IMMEDIATE SALE: $12.25", form.Get<Label>("_posTotalLabel").Text);

        // ToList gives the receipt its own copy of the form's POS lines, so lines added to
        // _currentPosLines later do not change it.
        var receipt = new Receipt { PosLines = form.Get<List<DocumentLineItem>>("_currentPosLines").ToList(), TotalAmount = 13.06m };
        db.RecordDirectCashSaleReceipt(receipt, out var error);

        Assert.Null(error);
        // POS receipts draw from the same sequence as payment receipts, so after RCP-5001 this
        // sale is POS-5002.
        Assert.Equal("POS-5002", receipt.ReceiptNumber);
        // 500 g comes off the kg stock as 0.5.
        Assert.Equal(62.25m - 0.5m, db.GetInventoryItemBySku("CHC-BEL-KG")!.StockOnHand);

        // A sale with no lines is refused, with the reason returned in error.
        db.RecordDirectCashSaleReceipt(new Receipt(), out error);
        Assert.Equal("Please add at least one inventory item to the Cash Sales Receipt.", error);

        // A name typed after an earlier pick adds that item at its own price and unit, and a
        // decimal comma typed in the grid, where the culture writes one, is the decimal point.
        var search = form.Get<ComboBox>("_posSearchableItemCombo");
        search.Pick("[SPC-SAF-OZ]");
        search.Type("olive");
        form.Call("OnAddPosLineClicked", null, EventArgs.Empty);
        var typed = form.Get<List<DocumentLineItem>>("_currentPosLines").Last();
        // Typing "olive" resolves to OIL-EVOO-L in litres at that item's own price, replacing the
        // saffron pick.
        Assert.Equal(("OIL-EVOO-L", "L", db.GetInventoryItemBySku("OIL-EVOO-L")!.UnitPrice), (typed.Sku, typed.SelectedUom, typed.UnitPrice));
        var grid = form.Get<DataGridView>("_posLinesGrid");
        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        grid.Rows[1].Cells["Qty"].Value = "2,5";
        // The grid's own end-edit event is raised rather than a form method, which is the path a
        // finished cell edit takes.
        grid.Raise("OnCellEndEdit", new DataGridViewCellEventArgs(grid.Columns["Qty"].Index, 1));
        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        Assert.Equal(2.5m, typed.Quantity);
    }

    /// <summary>
    /// A cash sale of 2 gal of oil is recorded first, so the history holds one POS receipt beside
    /// the seeded payment receipt.
    /// </summary>
    [Fact]
    public void ReceiptsHistory_SearchAndTypeFilterAndDeleteReversesPaymentsOrPosStock()
    {
        using var form = Open.FreshForm();
        var db = form.Db();
        var oil = db.GetInventoryItemBySku("OIL-EVOO-L")!;
        var sale = new Receipt();
        sale.PosLines.Add(new DocumentLineItem { ItemId = oil.Id, Sku = oil.Sku, SelectedUom = "gal", Quantity = 2m, UnitPrice = 51.10m });
        db.RecordDirectCashSaleReceipt(sale, out _);
        // Oil stock is held in litres: 2 gal is 7.5708 L taken from 95.
        Assert.Equal(95m - 7.5708m, oil.StockOnHand);
        form.Call("RefreshAllViews");

        var history = form.Get<DataGridView>("_allReceiptsGrid");
        // Type filter index 2 keeps only POS receipts, and index 0 below shows every type again.
        form.Get<ComboBox>("_recHistoryTypeFilterCombo").SelectedIndex = 2;
        Assert.Equal(new[] { "POS-5002" }, history.Column("Number"));
        form.Get<ComboBox>("_recHistoryTypeFilterCombo").SelectedIndex = 0;
        // Searching an invoice number finds the payment receipt applied to that invoice, and the
        // match ignores case.
        form.Get<TextBox>("_recHistorySearchBox").Text = "inv-1001";
        Assert.Equal(new[] { "RCP-5001" }, history.Column("Number"));

        // Deleting the POS receipt puts its 7.5708 L back.
        Assert.True(db.DeleteReceipt(sale.Id, out _));
        Assert.Equal(95m, oil.StockOnHand);
        // Single holds because only the seeded payment receipt remains; deleting it takes its
        // payment off INV-1001, which drops back to Open.
        Assert.True(db.DeleteReceipt(db.GetAllReceipts().Single().Id, out _));
        var paid = db.Invoice("INV-1001");
        Assert.Equal(0m, paid.AmountPaid);
        Assert.Equal(InvoiceStatus.Open, paid.Status);
    }

    /// <summary>
    /// An item saved from the editor is found by search and shown with its compatible units and a
    /// stock status; it is then edited in place and deleted.
    /// </summary>
    [Fact]
    public void Inventory_AddEditSearchAndDeleteItems()
    {
        using var form = Open.FreshForm();
        var db = form.Db();
        var baseUnits = form.Get<ComboBox>("_itemBaseUomCombo");
        var grid = form.Get<DataGridView>("_inventoryGrid");

        // The category combo's index is the enum value, and choosing Volume refills the base-unit
        // list with the volume units.
        form.Get<ComboBox>("_itemMeasureCatCombo").SelectedIndex = (int)UomCategory.Volume;
        Assert.Equal(new[] { "mL", "L", "fl_oz", "gal" }, baseUnits.Items.Cast<string>());
        baseUnits.SelectedItem = "gal";
        form.Get<TextBox>("_itemSkuText").Text = "TEA-GRN-GAL";
        form.Get<TextBox>("_itemNameText").Text = "Green Tea Concentrate";
        form.Get<NumericUpDown>("_itemPriceNum").Value = 20m;
        form.Get<NumericUpDown>("_itemStockNum").Value = 3m;
        form.Call("OnSaveInventoryItemClicked", null, EventArgs.Empty);

        // The saved item carries the category and the base unit chosen in the two combos.
        var item = db.GetInventoryItemBySku("TEA-GRN-GAL")!;
        Assert.Equal(UomCategory.Volume, item.MeasureCategory);
        Assert.Equal("gal", item.BaseUom);
        form.Get<TextBox>("_itemSearchBox").Text = "green tea";
        Assert.Equal(new[] { "TEA-GRN-GAL" }, grid.Column("Sku"));
        Assert.Equal("mL, L, fl_oz, gal", grid.Rows[0].Cells["CompatUnits"].Value);
        // With 3 in stock the item is flagged LOW STOCK; after the stock is raised to 12 it reads
        // OK.
        Assert.Equal("LOW STOCK", grid.Rows[0].Cells["Status"].Value);

        // Double-clicking loads row 0 into the editor, base unit included, so the next save
        // updates this item.
        form.Call("OnInventoryGridRowDoubleClicked", grid, new DataGridViewCellEventArgs(0, 0));
        Assert.Equal("gal", baseUnits.SelectedItem);
        form.Get<NumericUpDown>("_itemStockNum").Value = 12m;
        form.Get<TextBox>("_itemNameText").Text = "Matcha Concentrate";
        form.Call("OnSaveInventoryItemClicked", null, EventArgs.Empty);
        // Eight items, the seeded seven plus this one, show that the edit did not add a copy.
        Assert.Equal(8, db.InventoryCount);
        form.Get<TextBox>("_itemSearchBox").Text = "green";
        // The old name no longer matches after the rename, so search follows the update.
        Assert.Empty(grid.Column("Sku"));
        form.Get<TextBox>("_itemSearchBox").Text = "matcha";
        Assert.Equal("OK", grid.Rows[0].Cells["Status"].Value);

        Assert.True(db.DeleteInventoryItem(item.Id, out _));
        form.Call("RefreshAllViews");
        // The search box still holds "matcha", and the deleted item no longer appears.
        Assert.Empty(grid.Column("Sku"));
    }

    /// <summary>
    /// A customer added without a code gets the next free one; an edit keeps that code, search
    /// follows the rename, and the grid's menu opens the customer's open invoices on the Receipts
    /// tab.
    /// </summary>
    [Fact]
    public void Customers_AddWithNewCodeEditSearchAndViewOpenInvoicesInReceipts()
    {
        using var form = Open.FreshForm();
        var db = form.Db();
        var grid = form.Get<DataGridView>("_customersGrid");

        form.Get<TextBox>("_custNameText").Text = "Garden State Deli";
        form.Get<CheckBox>("_custTaxExemptCheck").Checked = true;
        form.Call("OnSaveCustomerClicked", null, EventArgs.Empty);
        var added = db.Customer("Garden State Deli");
        // With the four seeded customers, the first generated code is CUST-105.
        Assert.Equal("CUST-105", added.Code);
        Assert.True(added.TaxExempt);

        form.Get<TextBox>("_custSearchBox").Text = "garden";
        Assert.Equal(new[] { "Garden State Deli" }, grid.Column("Name"));
        // Double-clicking loads the customer, so the next save updates it instead of adding one,
        // and the count stays 5.
        form.Call("OnCustomerGridRowDoubleClicked", grid, new DataGridViewCellEventArgs(0, 0));
        form.Get<TextBox>("_custNameText").Text = "Meadow Lane Deli";
        form.Get<TextBox>("_custPhoneText").Text = "(201) 555-0199";
        form.Call("OnSaveCustomerClicked", null, EventArgs.Empty);
        Assert.Equal(5, db.CustomerCount);
        // The object fetched earlier shows the edit, with its code unchanged.
        Assert.Equal(("CUST-105", "(201) 555-0199"), (added.Code, added.Phone));
        form.Get<TextBox>("_custSearchBox").Text = "meadow";
        Assert.Equal(new[] { "Meadow Lane Deli" }, grid.Column("Name"));
        form.Get<TextBox>("_custSearchBox").Text = "garden";
        Assert.Empty(grid.Column("Name"));

        form.Get<TextBox>("_custSearchBox").Text = "hudson";
        grid.CurrentCell = grid.Rows[0].Cells["Name"];
        // The second context menu item switches to the Receipts tab with the current row's
        // customer picked.
        grid.ContextMenuStrip.Items[1].PerformClick();
        Assert.Equal(1, form.Get<TabControl>("_mainTabs").SelectedIndex);
        Assert.Equal("Hudson Valley Roasters LLC", form.Get<ComboBox>("_recCustomerCombo").Text);
        // Hudson's only open invoice is listed, ready for payment.
        Assert.Equal(new[] { "INV-1001" }, form.Get<DataGridView>("_recOpenInvoicesGrid").Column("InvoiceNum"));

        // After an older customer is deleted, a new code still skips the codes in use.
        Assert.True(db.DeleteCustomer(db.Customer("Walk-In Cash Customer").Id, out _));
        form.Get<TextBox>("_custNameText").Text = "Harbor Deli";
        form.Call("OnSaveCustomerClicked", null, EventArgs.Empty);
        // CUST-105 is still held by the renamed customer, so the new code is CUST-106 even though
        // the count fell back to four.
        Assert.Equal("CUST-106", db.Customer("Harbor Deli").Code);

        Assert.True(db.DeleteCustomer(added.Id, out _));
        // 5, less Walk-In, plus Harbor, less Meadow Lane, leaves 4.
        Assert.Equal(4, db.CustomerCount);
    }

    /// <summary>
    /// The A/R tab sums open balances per customer into aging columns under a banner of totals; the
    /// bucket and customer filters narrow the detail grid, and double-clicking a detail row opens
    /// Receipts for that customer.
    /// </summary>
    [Fact]
    public void AccountsReceivable_SummarisesByBucketFiltersAndDoubleClickOpensReceipts()
    {
        using var form = Open.FreshForm();
        var summary = form.Get<DataGridView>("_arCustomerSummaryGrid");
        var detail = form.Get<DataGridView>("_arOpenInvoicesDetailGrid");

        // Only customers with an open balance are listed, so three of the four.
        Assert.Equal(new[] { "Tri-State Grocers Corp", "Bergen Artisan Bakery", "Hudson Valley Roasters LLC" }, summary.Column("Customer"));
        Assert.Equal(new[] { "$786.61", "$0.00", "$0.00" }, summary.Column("Current"));
        Assert.Equal(new[] { "$0.00", "$0.00", "$467.37" }, summary.Column("D1_30"));
        Assert.Equal(new[] { "$0.00", "$581.54", "$0.00" }, summary.Column("D31_60"));
        // Past due is everything beyond Current: 467.37 + 581.54 = 1,048.91.
        Assert.Equal("RECEIVABLES SUMMARY: Total Pending $1,835.52  |  Past Due $1,048.91  (3 Open Invoices)", form.Get<Label>("_arReportBannerLabel").Text);

        form.Get<ComboBox>("_arBucketFilterCombo").SelectedItem = "31 - 60 Days";
        Assert.Equal(new[] { "INV-1002" }, detail.Column("InvoiceNum"));
        Assert.Equal(new[] { "50" }, detail.Column("DaysOverdue"));
        // The bucket filter is set back to its first entry before filtering by customer, so the
        // two filters are not combined here.
        form.Get<ComboBox>("_arBucketFilterCombo").SelectedIndex = 0;
        form.Get<ComboBox>("_arCustomerFilterCombo").Pick("Hudson");
        Assert.Equal(new[] { "INV-1001" }, detail.Column("InvoiceNum"));

        // Column 2 of row 0 is double-clicked through the grid's own event.
        detail.Raise("OnCellDoubleClick", new DataGridViewCellEventArgs(2, 0));
        Assert.Equal(1, form.Get<TabControl>("_mainTabs").SelectedIndex);
        Assert.Equal("Hudson Valley Roasters LLC", form.Get<ComboBox>("_recCustomerCombo").Text);
    }

    /// <summary>
    /// Each banner label shows a bucket amount or a count, and a click moves to the view behind it;
    /// saving an item updates the low-stock count without a refresh call.
    /// </summary>
    [Fact]
    public void SummaryBanner_FollowsChangesAndOpensTheMatchingView()
    {
        using var form = Open.FreshForm();
        var tabs = form.Get<TabControl>("_mainTabs");
        var bucket = form.Get<ComboBox>("_arBucketFilterCombo");
        var lowStock = form.Get<Label>("_kpiLowStockLabel");

        Assert.Equal("SUMMARY • 1-30 DAYS\n$467.37 past due", form.Get<Label>("_kpiPastDue30Label").Text);
        Assert.Equal("SUMMARY • 31-60 DAYS\n$581.54 past due", form.Get<Label>("_kpiPastDue60Label").Text);
        Assert.Equal("SUMMARY • 61-90+ DAYS\n$0.00 past due", form.Get<Label>("_kpiPastDue90PlusLabel").Text);
        Assert.Equal("SUMMARY • LOW STOCK\n0 item(s) <= Reorder", lowStock.Text);

        // Clicking the 31-60 label opens A/R (tab 4) with its bucket filter set to match.
        form.Get<Label>("_kpiPastDue60Label").Raise("OnClick", EventArgs.Empty);
        Assert.Equal(4, tabs.SelectedIndex);
        Assert.Equal("31 - 60 Days", bucket.SelectedItem);
        // The banner's aging dropdown drives the same bucket filter, and index 1 is Current.
        form.Get<ComboBox>("_kpiAgingDropdown").SelectedIndex = 1;
        Assert.Equal("Current", bucket.SelectedItem);
        lowStock.Raise("OnClick", EventArgs.Empty);
        Assert.Equal(2, tabs.SelectedIndex);

        form.Get<TextBox>("_itemSkuText").Text = "CUP-LID-BOX";
        form.Get<TextBox>("_itemNameText").Text = "Hot Cup Lids";
        // Saved without setting its stock, the new item counts as at or below reorder.
        form.Call("OnSaveInventoryItemClicked", null, EventArgs.Empty);
        Assert.Equal("SUMMARY • LOW STOCK\n1 item(s) <= Reorder", lowStock.Text);
    }

    /// <summary>
    /// Each of the six report types writes its own summary line; picking a customer row narrows the
    /// figures to that customer, and unchecking all dates limits them to the date range.
    /// </summary>
    [Fact]
    public void Reports_SixTypesForAllOrSelectedCustomerOverAllDatesOrRange()
    {
        using var form = Open.FreshForm();
        var type = form.Get<ComboBox>("_repTypeCombo");
        var customers = form.Get<DataGridView>("_repCustomersGrid");
        // Show selects a report by index and refreshes the tab before reading the summary label.
        string Show(int report)
        {
            type.SelectedIndex = report;
            form.Call("RefreshReportsTab");
            return form.Get<Label>("_repSummaryLabel").Text;
        }

        // Revenue of 2,135.52 less 300.00 collected leaves the 1,835.52 open balance.
        Assert.Contains("(All Customers)   •   Combined Revenue: $2,135.52   |   Total Collected: $300.00   |   Open A/R Balance: $1,835.52", Show(0));
        // 1,990.25 − 1,134.00 = 856.25 gross profit.
        Assert.Contains("Item Sales Revenue: $1,990.25   |   Estimated COGS: $1,134.00   |   Gross Profit: $856.25", Show(1));
        Assert.Contains("Total Collections: $300.00 (1 receipts)   |   Check: $300.00", Show(2));
        Assert.Contains("Inventory Asset Value (Cost): $6,746.75   |   Retail Value: $11,867.02   |   Items At/Below Reorder: 0", Show(3));
        // 1,990.25 + 65.27 tax + 80.00 shipping = 2,135.52, the combined revenue of report 0.
        Assert.Contains("Subtotal: $1,990.25   |   Discounts: $0.00   |   Sales Tax: $65.27   |   Shipping: $80.00   |   Grand Total: $2,135.52", Show(4));
        Assert.Contains("Customers Shown: 4   |   Open A/R Balance: $1,835.52", Show(5));

        customers.CurrentCell = customers.Rows[Array.IndexOf(customers.Column("Name"), "Bergen Artisan Bakery")].Cells["Name"];
        Assert.Contains("(Bergen Artisan Bakery)   •   Combined Revenue: $581.54", Show(0));

        customers.CurrentCell = customers.Rows[0].Cells["Name"];
        form.Get<CheckBox>("_repAllDatesCheck").Checked = false;
        form.Get<DateTimePicker>("_repFromDatePicker").Value = DateTime.Today.AddDays(-10);
        // With only the last ten days counted, revenue falls to 786.61 and no collections fall
        // inside the range.
        Assert.Contains("Combined Revenue: $786.61   |   Total Collected: $0.00", Show(0));
    }

    /// <summary>
    /// Settings saved to the store reach the invoice builder once ApplySettingsToInvoiceControls
    /// runs: the shipping and discount panels hide, line discounts are disabled, and the tax box
    /// takes the new rate.
    /// </summary>
    [Fact]
    public void Settings_SavedSettingsAreAppliedToTheInvoiceBuilder()
    {
        using var form = Open.FreshForm();
        var db = form.Db();
        var settings = db.Settings;
        settings.EnableShipping = false;
        settings.EnableDiscounts = false;
        settings.DefaultTaxRatePercent = 8.25m;
        db.SaveSettings(settings);

        form.Call("ApplySettingsToInvoiceControls");

        Assert.False(form.Get<Panel>("_invShippingPanel").Visible);
        Assert.False(form.Get<Panel>("_invDiscountPanel").Visible);
        Assert.False(form.Get<NumericUpDown>("_invLineDiscPercentNum").Enabled);
        Assert.True(form.Get<Panel>("_invTaxPanel").Visible);
        Assert.Equal(8.25m, form.Get<NumericUpDown>("_invTaxRateNum").Value);
    }

    /// <summary>
    /// Writes go to a log file kept beside the snapshot; closing the form folds pending frames into
    /// the snapshot and removes the log.
    /// </summary>
    [Fact]
    public void Persistence_ClosingTheWindowCompactsTheLogIntoTheSnapshot()
    {
        using var form = Open.FreshForm();
        var db = form.Db();
        db.UpsertCustomer(new Customer { Name = "Closing Time Cafe" });
        // The upsert has written a frame, so the log exists before the close.
        Assert.True(File.Exists(db.WalFilePath));

        form.Close();

        Assert.False(File.Exists(db.WalFilePath));
        Assert.Equal(0, db.PendingWalFrames);
    }

    /// <summary>
    /// F5 reloads the views, so a customer added through the store appears; Ctrl+N is then sent
    /// once with each of the Invoices, Inventory and Customer Management tabs selected.
    /// </summary>
    [Fact]
    public void Keys_F5RefreshesAndCtrlNStartsANewInvoiceItemOrCustomer()
    {
        using var form = Open.FreshForm();
        var tabs = form.Get<TabControl>("_mainTabs");

        form.Db().UpsertCustomer(new Customer { Name = "Walk-Up Bistro" });
        form.Raise("OnKeyDown", new KeyEventArgs(Keys.F5));
        Assert.Equal(5, form.Get<DataGridView>("_customersGrid").Rows.Count);

        // Each editor is made non-empty first so that its reset can be seen.
        form.Get<List<DocumentLineItem>>("_currentInvoiceLines").Add(new DocumentLineItem());
        form.Get<TextBox>("_invNotesText").Text = "draft";
        form.Get<TextBox>("_itemSkuText").Text = "NEW-SKU";
        form.Get<TextBox>("_custNameText").Text = "New Name";
        foreach (int tab in new[] { 0, 2, 3 })
        {
            tabs.SelectedIndex = tab;
            form.Raise("OnKeyDown", new KeyEventArgs(Keys.Control | Keys.N));
        }

        Assert.Empty(form.Get<List<DocumentLineItem>>("_currentInvoiceLines"));
        Assert.Equal("", form.Get<TextBox>("_invNotesText").Text);
        Assert.Equal("", form.Get<TextBox>("_itemSkuText").Text);
        Assert.Equal("", form.Get<TextBox>("_custNameText").Text);
    }
}
