/*
 * Builds the Settings tab from the values in _db.Settings, and on save writes the control values
 * back, persists them, pushes them into the invoice editor and redraws every view. RefreshAllViews
 * is the shared redraw path. It refills the customer and item combos and then rebuilds each grid
 * from data it reads fresh from _db, filtering rows in memory by search text and filter combos. It
 * finishes with the KPI labels and the database status text. The save, compact and restore actions
 * all end in RefreshAllViews, so any new view that shows database data should be refreshed from
 * there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QuickLedger;

public sealed partial class MainForm : Form
{
    #region Settings & Text Handlers

    /// <summary>
    /// Each settings control is kept in a field so OnSaveSettingsClicked can read it back later.
    /// Every control is seeded from _db.Settings when the tab is built, so it shows the values as
    /// they stood at that moment.
    /// </summary>
    private TabPage BuildSettingsTab()
    {
        var page = new TabPage("Settings")
        {
            BackColor = Color.White,
            Padding = new Padding(14),
            AutoScroll = true,
        };

        // Company header group
        var companyGroup = new GroupBox
        {
            Text = "Company Profile (Printed on Invoices & Receipts)",
            Location = new Point(16, 14),
            Size = new Size(620, 230),
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
        };

        // Labels sit at x 18 and their text boxes at x 150. Each box is placed 4 pixels higher
        // than its label so the two line up by text baseline.
        AddFieldLabel(companyGroup, "Company Name:", 18, 32);
        _setCompanyNameText = new TextBox { Location = new Point(150, 28), Width = 440, Text = _db.Settings.CompanyName };
        companyGroup.Controls.Add(_setCompanyNameText);

        AddFieldLabel(companyGroup, "Address:", 18, 68);
        _setCompanyAddrText = new TextBox { Location = new Point(150, 64), Width = 440, Text = _db.Settings.CompanyAddress };
        companyGroup.Controls.Add(_setCompanyAddrText);

        AddFieldLabel(companyGroup, "Phone:", 18, 104);
        _setCompanyPhoneText = new TextBox { Location = new Point(150, 100), Width = 200, Text = _db.Settings.CompanyPhone };
        companyGroup.Controls.Add(_setCompanyPhoneText);

        AddFieldLabel(companyGroup, "Email:", 18, 140);
        _setCompanyEmailText = new TextBox { Location = new Point(150, 136), Width = 280, Text = _db.Settings.CompanyEmail };
        companyGroup.Controls.Add(_setCompanyEmailText);

        AddFieldLabel(companyGroup, "Invoice Footer:", 18, 176);
        _setFooterNoteText = new TextBox { Location = new Point(150, 172), Width = 440, Text = _db.Settings.InvoiceFooterNote };
        companyGroup.Controls.Add(_setFooterNoteText);

        page.Controls.Add(companyGroup);

        // Financial parameters group
        var configGroup = new GroupBox
        {
            Text = "Configurable Taxes, Discounts, Shipping & Stock Rules",
            Location = new Point(655, 14),
            Size = new Size(650, 320),
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
        };

        _setEnableTaxCheck = new CheckBox { Text = "Enable Sales Tax on Invoices & POS Receipts", Location = new Point(20, 32), AutoSize = true, Checked = _db.Settings.EnableTax };
        configGroup.Controls.Add(_setEnableTaxCheck);

        AddFieldLabel(configGroup, "Tax Label:", 40, 64);
        _setTaxLabelText = new TextBox { Location = new Point(130, 60), Width = 140, Text = _db.Settings.TaxLabel };
        configGroup.Controls.Add(_setTaxLabelText);

        AddFieldLabel(configGroup, "Default Rate (%):", 290, 64);
        // Maximum is set before Value in the initializer, so a stored rate must lie between 0 and
        // 50. Otherwise assigning Value throws ArgumentOutOfRangeException and the tab fails to
        // build.
        _setDefaultTaxRateNum = new NumericUpDown { Location = new Point(415, 60), Width = 95, DecimalPlaces = 3, Maximum = 50, Value = _db.Settings.DefaultTaxRatePercent };
        configGroup.Controls.Add(_setDefaultTaxRateNum);

        _setTaxShippingCheck = new CheckBox { Text = "Apply Sales Tax to Shipping & Handling Charges", Location = new Point(40, 96), AutoSize = true, Checked = _db.Settings.TaxAppliesToShipping };
        configGroup.Controls.Add(_setTaxShippingCheck);

        _setEnableDiscountCheck = new CheckBox { Text = "Enable Invoice-Level Discounts (% or Fixed $)", Location = new Point(20, 134), AutoSize = true, Checked = _db.Settings.EnableDiscounts };
        configGroup.Controls.Add(_setEnableDiscountCheck);

        _setEnableLineDiscountCheck = new CheckBox { Text = "Enable Per-Line-Item Discount % Column", Location = new Point(40, 164), AutoSize = true, Checked = _db.Settings.EnableLineItemDiscounts };
        configGroup.Controls.Add(_setEnableLineDiscountCheck);

        AddFieldLabel(configGroup, "Default Discount Type:", 40, 196);
        _setDefaultDiscountModeCombo = new ComboBox { Location = new Point(205, 192), Width = 170, DropDownStyle = ComboBoxStyle.DropDownList };
        _setDefaultDiscountModeCombo.Items.AddRange(new object[] { "Percentage (%)", "Fixed Amount ($)" });
        // The selected index is the DiscountMode value cast to int, and the save handler casts it
        // back. The item order must therefore match the enum's numeric values, and a stored value
        // outside 0–1 throws here.
        _setDefaultDiscountModeCombo.SelectedIndex = (int)_db.Settings.DefaultDiscountMode;
        configGroup.Controls.Add(_setDefaultDiscountModeCombo);

        _setEnableShippingCheck = new CheckBox { Text = "Enable Shipping & Handling Field on Invoices", Location = new Point(20, 232), AutoSize = true, Checked = _db.Settings.EnableShipping };
        configGroup.Controls.Add(_setEnableShippingCheck);

        AddFieldLabel(configGroup, "Default Shipping ($):", 360, 232);
        // The stored default shipping amount must lie between 0 and 100000, or assigning Value
        // throws.
        _setDefaultShippingNum = new NumericUpDown { Location = new Point(505, 228), Width = 100, DecimalPlaces = 2, Maximum = 100000, Value = _db.Settings.DefaultShippingAmount };
        configGroup.Controls.Add(_setDefaultShippingNum);

        _setPreventNegStockCheck = new CheckBox { Text = "Block Finalizing Invoices / POS Sales When Physical Stock On Hand Is Insufficient", Location = new Point(20, 272), AutoSize = true, Checked = _db.Settings.PreventNegativeStock };
        configGroup.Controls.Add(_setPreventNegStockCheck);

        page.Controls.Add(configGroup);

        // The save button is placed on the page itself, not in a group, at y 260, just below the
        // company group, which ends at y 244.
        var btnSaveSetts = CreateActionButton("Save & Apply Configuration", new Point(16, 260), new Size(260, 46), Color.FromArgb(21, 128, 61));
        btnSaveSetts.Click += OnSaveSettingsClicked;
        page.Controls.Add(btnSaveSetts);

        // Database & backups group
        var dbGroup = new GroupBox
        {
            Text = "Custom Embedded Indexed & AES-256 Encoded File Database Maintenance",
            Location = new Point(16, 350),
            Size = new Size(1290, 210),
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
        };

        // The text stays empty here. RefreshTopKpisAndDbStats fills it, and it checks the field
        // for null because it can run before this tab exists.
        _setDatabaseStatusLabel = new Label
        {
            Location = new Point(20, 32),
            Size = new Size(1240, 85),
            Font = new Font("Consolas", 9.5f, FontStyle.Regular),
            ForeColor = Color.FromArgb(15, 23, 42),
        };
        dbGroup.Controls.Add(_setDatabaseStatusLabel);

        var btnCompact = CreateActionButton("Compact WAL & Optimize Indexes Now", new Point(20, 135), new Size(280, 42), Color.FromArgb(30, 58, 138));
        // The compaction runs first and the views are refreshed afterwards, so the status label
        // reports the new snapshot and WAL sizes and the new pending frame count.
        btnCompact.Click += (s, e) => { _db.CompactSnapshot(); RefreshAllViews(); MessageBox.Show("Write-Ahead Log compacted into AES-256 encrypted snapshot and all in-memory indexes verified.", "Database Optimized", MessageBoxButtons.OK, MessageBoxIcon.Information); };
        dbGroup.Controls.Add(btnCompact);

        var btnBackup = CreateActionButton("Export Encrypted Backup (.qldb)", new Point(320, 135), new Size(260, 42), Color.FromArgb(4, 120, 87));
        btnBackup.Click += (s, e) =>
        {
            // The suggested file name carries the local time down to the minute, so backups saved
            // in different minutes get distinct default names.
            using var sfd = new SaveFileDialog { Filter = "QuickLedger Encrypted Backup (*.qldb)|*.qldb", FileName = $"QuickLedger_Backup_{DateTime.Now:yyyyMMdd_HHmm}.qldb" };
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                _db.BackupDatabaseTo(sfd.FileName);
                MessageBox.Show("Encrypted database backup saved to:\n" + sfd.FileName, "Backup Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        dbGroup.Controls.Add(btnBackup);

        var btnRestore = CreateActionButton("Restore from Backup File", new Point(600, 135), new Size(220, 42), Color.FromArgb(180, 83, 9));
        btnRestore.Click += (s, e) =>
        {
            using var ofd = new OpenFileDialog { Filter = "QuickLedger Encrypted Backup (*.qldb)|*.qldb" };
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                // Only InvalidDataException is caught. It shows its message and returns before
                // RefreshAllViews, so the views keep showing the data they had. Any other
                // exception from the restore propagates out of the click handler.
                try
                {
                    _db.RestoreDatabaseFrom(ofd.FileName);
                }
                catch (InvalidDataException ex)
                {
                    MessageBox.Show(ex.Message, "Restore Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // The refresh runs only after a restore that did not throw, so every grid, combo
                // and KPI is rebuilt from the restored data.
                RefreshAllViews();
                MessageBox.Show("Database restored and re-indexed!", "Restore Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        dbGroup.Controls.Add(btnRestore);

        page.Controls.Add(dbGroup);
        return page;
    }

    /// <summary>
    /// Text fields are trimmed before they are stored. A blank or whitespace-only tax label falls
    /// back to "Sales Tax", so receipts never print an empty tax name.
    /// </summary>
    private void OnSaveSettingsClicked(object? sender, EventArgs e)
    {
        var s = _db.Settings;
        s.CompanyName = _setCompanyNameText.Text.Trim();
        s.CompanyAddress = _setCompanyAddrText.Text.Trim();
        s.CompanyPhone = _setCompanyPhoneText.Text.Trim();
        s.CompanyEmail = _setCompanyEmailText.Text.Trim();
        s.InvoiceFooterNote = _setFooterNoteText.Text.Trim();

        s.EnableTax = _setEnableTaxCheck.Checked;
        s.TaxLabel = string.IsNullOrWhiteSpace(_setTaxLabelText.Text) ? "Sales Tax" : _setTaxLabelText.Text.Trim();
        s.DefaultTaxRatePercent = _setDefaultTaxRateNum.Value;
        s.TaxAppliesToShipping = _setTaxShippingCheck.Checked;

        s.EnableDiscounts = _setEnableDiscountCheck.Checked;
        s.EnableLineItemDiscounts = _setEnableLineDiscountCheck.Checked;
        // This reverses the cast used when the combo was built: index 0 maps to the enum value 0,
        // and so on.
        s.DefaultDiscountMode = (DiscountMode)_setDefaultDiscountModeCombo.SelectedIndex;

        s.EnableShipping = _setEnableShippingCheck.Checked;
        s.DefaultShippingAmount = _setDefaultShippingNum.Value;
        s.PreventNegativeStock = _setPreventNegStockCheck.Checked;

        // The order matters here. The settings are saved first, then the invoice editor is
        // reconfigured from _db.Settings, then every view is redrawn with the new settings.
        _db.SaveSettings(s);
        ApplySettingsToInvoiceControls();
        RefreshAllViews();

        MessageBox.Show("Settings saved and applied across Invoices, POS Receipts, and Reports!", "Settings Applied", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Panel visibility follows the flags. The per-line discount field is enabled only when both
    /// discount flags are on, so with EnableDiscounts off it stays disabled even if
    /// EnableLineItemDiscounts is on.
    /// </summary>
    private void ApplySettingsToInvoiceControls()
    {
        var s = _db.Settings;

        _invDiscountPanel.Visible = s.EnableDiscounts;
        _invLineDiscPercentNum.Enabled = s.EnableDiscounts && s.EnableLineItemDiscounts;

        _invTaxPanel.Visible = s.EnableTax;
        _invLineTaxableCheck.Visible = s.EnableTax;

        _invShippingPanel.Visible = s.EnableShipping;

        // These assignments overwrite whatever tax rate and shipping the current draft holds.
        // RecalculateDraftInvoiceUI then recomputes the draft with those defaults.
        _invTaxRateNum.Value = s.DefaultTaxRatePercent;
        _invShippingNum.Value = s.DefaultShippingAmount;
        // Percentage selects index 0, and any other mode value selects index 1.
        _invDiscountModeCombo.SelectedIndex = s.DefaultDiscountMode == DiscountMode.Percentage ? 0 : 1;

        RecalculateDraftInvoiceUI();
    }
    #endregion

    #region Views Refresh & Search Engines

    /// <summary>
    /// Customers are read once and the same list fills all three combos. Only the A/R filter combo
    /// gets the "-- All Customers --" entry.
    /// </summary>
    private void RefreshAllViews()
    {
        var customers = _db.GetAllCustomers(true);
        PopulateCustomerCombo(_invCustomerCombo, customers, false);
        PopulateCustomerCombo(_recCustomerCombo, customers, false);
        PopulateCustomerCombo(_arCustomerFilterCombo, customers, true);

        // The query is empty with a limit of 50, and the one result list fills both the invoice
        // combo and the POS item combo.
        var inventory = _db.SearchInventoryIndexed("", 50, true);
        // The suppression flag is raised while the items are cleared and refilled, so the combo's
        // text-change handling can ignore these programmatic changes. It is lowered again
        // afterwards so typing works as before.
        _suppressItemSearchTextChanged = true;
        _invSearchableItemCombo.Items.Clear();
        foreach (var item in inventory)
        {
            _invSearchableItemCombo.Items.Add(new ComboItem(item.Id, item.DisplaySearchText));
        }
        _suppressItemSearchTextChanged = false;

        _suppressPosSearchTextChanged = true;
        _posSearchableItemCombo.Items.Clear();
        foreach (var item in inventory)
        {
            _posSearchableItemCombo.Items.Add(new ComboItem(item.Id, item.DisplaySearchText));
        }
        _suppressPosSearchTextChanged = false;

        // The grids are refreshed before the KPIs. RefreshTopKpisAndDbStats runs last, so the
        // database status it reports reflects everything loaded by then.
        RefreshInvoicesHistoryGrid();
        RefreshReceiptOpenInvoicesForCustomer();
        RefreshReceiptsHistoryGrid();
        RefreshInventoryGrid();
        RefreshCustomersGrid();
        RefreshPendingPaymentsReport();
        PopulateReportCustomersGrid();
        RefreshReportsTab();
        RefreshTopKpisAndDbStats();
    }

    /// <summary>
    /// The selection is kept by Id across the rebuild. If the selected customer's Id is still in
    /// the list, that item is reselected. If it is gone, or nothing was selected, the first item is
    /// chosen: the "All" entry when includeAllOption is true. With no items at all, nothing is
    /// selected.
    /// </summary>
    private static void PopulateCustomerCombo(ComboBox combo, List<Customer> customers, bool includeAllOption)
    {
        string? prevId = (combo.SelectedItem as ComboItem)?.Id;
        combo.Items.Clear();

        if (includeAllOption) combo.Items.Add(new ComboItem("", "-- All Customers --"));
        foreach (var c in customers) combo.Items.Add(new ComboItem(c.Id, c.Name));

        if (prevId != null)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if ((combo.Items[i] as ComboItem)?.Id == prevId)
                {
                    // This returns straight away so the fallback to index 0 below does not
                    // override the restored selection.
                    combo.SelectedIndex = i; return;
                }
            }
        }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Filter index 0 means no status filter. Any other selection is compared by its text with the
    /// Status enum name, ignoring case, so the filter items must be spelled like the enum names.
    /// </summary>
    private void RefreshInvoicesHistoryGrid()
    {
        _allInvoicesGrid.Rows.Clear();
        string q = _invHistorySearchBox?.Text.Trim() ?? "";
        string? statusFilter = _invHistoryStatusFilterCombo != null && _invHistoryStatusFilterCombo.SelectedIndex > 0
            ? _invHistoryStatusFilterCombo.SelectedItem.ToString() : null;

        var invoices = _db.GetAllInvoices(null);

        foreach (var inv in invoices)
        {
            if (!string.IsNullOrEmpty(statusFilter) && !inv.Status.ToString().Equals(statusFilter, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!string.IsNullOrEmpty(q))
            {
                // When a field is null, the ?. yields null, and null >= 0 is false, so a null
                // invoice number, name or note never matches the search.
                bool match = (inv.InvoiceNumber?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                          || (inv.CustomerName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                          || (inv.Notes?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!match) continue;
            }

            _allInvoicesGrid.Rows.Add(
                inv.Id,
                inv.InvoiceNumber,
                inv.CustomerName,
                inv.InvoiceDate.ToString("yyyy-MM-dd"),
                inv.DueDate.ToString("yyyy-MM-dd"),
                inv.Status.ToString(),
                inv.TotalAmount.ToString("C2"),
                inv.AmountPaid.ToString("C2"),
                inv.BalanceDue.ToString("C2"),
                inv.AgingBucket
            );
        }
    }

    /// <summary>
    /// Filter index 0 shows every receipt, 1 only invoice payments and 2 only direct cash sales.
    /// Any other index also shows every receipt.
    /// </summary>
    private void RefreshReceiptsHistoryGrid()
    {
        _allReceiptsGrid.Rows.Clear();
        string q = _recHistorySearchBox?.Text.Trim() ?? "";
        int filterIdx = _recHistoryTypeFilterCombo?.SelectedIndex ?? 0;

        var receipts = _db.GetAllReceipts(null);

        foreach (var rec in receipts)
        {
            if (filterIdx == 1 && rec.Type != ReceiptType.InvoicePayment) continue;
            if (filterIdx == 2 && rec.Type != ReceiptType.DirectCashSale) continue;

            // The allocation summary is built before the search test so that typing an invoice
            // number or a SKU also finds receipts. A POS line with SKU A1, quantity 2.5 and unit
            // kg appears as "A1 x2.50kg".
            string allocSummary = rec.Type == ReceiptType.InvoicePayment
                ? string.Join(", ", rec.Allocations.Select(a => $"{a.InvoiceNumber} ({a.AppliedAmount:C2})"))
                : string.Join(", ", rec.PosLines.Select(l => $"{l.Sku} x{l.Quantity:N2}{l.SelectedUom}"));

            if (!string.IsNullOrEmpty(q))
            {
                bool match = (rec.ReceiptNumber?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                          || (rec.CustomerName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                          || (rec.ReferenceNumber?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                          || (allocSummary.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!match) continue;
            }

            _allReceiptsGrid.Rows.Add(
                rec.Id,
                rec.ReceiptNumber,
                rec.Type == ReceiptType.InvoicePayment ? "Invoice Payment" : "Direct POS Cash Sale",
                rec.CustomerName,
                rec.ReceiptDate.ToString("yyyy-MM-dd HH:mm"),
                rec.PaymentMethod,
                rec.ReferenceNumber,
                allocSummary,
                rec.TotalAmount.ToString("C2")
            );
        }
    }

    /// <summary>
    /// Up to 500 items are listed, inactive ones included. Unlike the history grids, the search
    /// text is not trimmed here.
    /// </summary>
    private void RefreshInventoryGrid()
    {
        _inventoryGrid.Rows.Clear();
        string q = _itemSearchBox?.Text ?? "";
        var items = _db.SearchInventoryIndexed(q, 500, activeOnly: false);

        foreach (var item in items)
        {
            string comp = string.Join(", ", UnitOfMeasureEngine.GetCompatibleUnits(item.BaseUom));
            // The out-of-stock test runs first. With a reorder point of 5, a stock of 0 shows OUT
            // OF STOCK, a stock of 3 shows LOW STOCK and a stock of 6 shows OK.
            string stockStatus = item.StockOnHand <= 0m ? "OUT OF STOCK" : (item.StockOnHand <= item.ReorderPoint ? "LOW STOCK" : "OK");

            _inventoryGrid.Rows.Add(
                item.Id,
                item.Sku,
                item.Name,
                item.Category,
                item.MeasureCategory.ToString(),
                item.BaseUom,
                comp,
                item.UnitCost.ToString("C4"),
                item.UnitPrice.ToString("C4"),
                $"{item.StockOnHand:N4} {item.BaseUom}",
                $"{item.ReorderPoint:N2} {item.BaseUom}",
                stockStatus
            );
        }
    }

    private void RefreshCustomersGrid()
    {
        _customersGrid.Rows.Clear();
        string q = _custSearchBox?.Text ?? "";
        var customers = _db.SearchCustomersIndexed(q);

        foreach (var c in customers)
        {
            // The open balance is fetched separately for each listed customer. A credit terms
            // value of 0 shows as "Due on Receipt" and 30 shows as "Net 30".
            decimal bal = _db.GetCustomerOpenBalance(c.Id);
            _customersGrid.Rows.Add(
                c.Id,
                c.Name,
                c.ContactPerson,
                c.Phone,
                c.Email,
                c.PaymentTermsDays == 0 ? "Due on Receipt" : $"Net {c.PaymentTermsDays}",
                c.TaxExempt ? "Exempt" : "Taxable",
                bal.ToString("C2"),
                c.CreditLimit.ToString("C2")
            );
        }
    }

    /// <summary>
    /// Out-of-range rows are ignored. The code switches to tab index 1, selects invoice-payment
    /// mode and then picks the matching customer. If no item matches, including when the cell is
    /// empty, the customer selection is left as it was.
    /// </summary>
    private void JumpToReceiptsFromArDetailRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _arOpenInvoicesDetailGrid.Rows.Count) return;
        string? custId = _arOpenInvoicesDetailGrid.Rows[rowIndex].Cells["CustomerId"].Value?.ToString();

        _mainTabs.SelectedIndex = 1;
        _recModeInvoicePaymentRadio.Checked = true;

        for (int i = 0; i < _recCustomerCombo.Items.Count; i++)
        {
            if ((_recCustomerCombo.Items[i] as ComboItem)?.Id == custId)
            {
                _recCustomerCombo.SelectedIndex = i;
                break;
            }
        }
    }
    #endregion

    #region KPIs & Database Status

    /// <summary>
    /// Open balances are bucketed by DaysPastDue: 0 is current, then 1–30, 31–60, 61–90 and over
    /// 90. An invoice with a negative value counts toward the total but falls in no bucket.
    /// </summary>
    private void RefreshTopKpisAndDbStats()
    {
        var openInvoices = _db.GetOpenInvoices(null);
        decimal total = openInvoices.Sum(i => i.BalanceDue);
        decimal current = openInvoices.Where(i => i.DaysPastDue == 0).Sum(i => i.BalanceDue);
        decimal past30 = openInvoices.Where(i => i.DaysPastDue >= 1 && i.DaysPastDue <= 30).Sum(i => i.BalanceDue);
        decimal past60 = openInvoices.Where(i => i.DaysPastDue >= 31 && i.DaysPastDue <= 60).Sum(i => i.BalanceDue);
        decimal past90 = openInvoices.Where(i => i.DaysPastDue >= 61 && i.DaysPastDue <= 90).Sum(i => i.BalanceDue);
        decimal pastOver90 = openInvoices.Where(i => i.DaysPastDue > 90).Sum(i => i.BalanceDue);

        // The test is <=, so items at or below zero stock are counted as low stock too.
        int lowStockCount = _db.GetAllInventoryItems(true).Count(i => i.StockOnHand <= i.ReorderPoint);

        _kpiOpenArLabel.Text = $"SUMMARY • OPEN A/R\n{total:C2} ({openInvoices.Count} open)";
        _kpiPastDue30Label.Text = $"SUMMARY • 1-30 DAYS\n{past30:C2} past due";
        _kpiPastDue60Label.Text = $"SUMMARY • 31-60 DAYS\n{past60:C2} past due";
        // This label shows the 61–90 and over-90 buckets summed, while the dropdown below lists
        // them separately.
        _kpiPastDue90PlusLabel.Text = $"SUMMARY • 61-90+ DAYS\n{past90 + pastOver90:C2} past due";
        _kpiLowStockLabel.Text = $"SUMMARY • LOW STOCK\n{lowStockCount} item(s) <= Reorder";

        if (_kpiAgingDropdown != null)
        {
            // A missing selection (-1) becomes 0. The dropdown always gets six items, so the
            // previous index is capped at 5 and survives the rebuild.
            int prevSelection = Math.Max(0, _kpiAgingDropdown.SelectedIndex);
            _kpiAgingDropdown.Items.Clear();
            _kpiAgingDropdown.Items.Add($"All Open: {total:C2}");
            _kpiAgingDropdown.Items.Add($"Current: {current:C2}");
            _kpiAgingDropdown.Items.Add($"1-30 Days: {past30:C2}");
            _kpiAgingDropdown.Items.Add($"31-60 Days: {past60:C2}");
            _kpiAgingDropdown.Items.Add($"61-90 Days: {past90:C2}");
            _kpiAgingDropdown.Items.Add($"90+ Days: {pastOver90:C2}");
            _kpiAgingDropdown.SelectedIndex = Math.Min(prevSelection, _kpiAgingDropdown.Items.Count - 1);
        }

        if (_setDatabaseStatusLabel != null)
        {
            // A missing file is reported as 0 bytes rather than raising an error.
            long snapSize = File.Exists(_db.SnapshotFilePath) ? new FileInfo(_db.SnapshotFilePath).Length : 0;
            long walSize = File.Exists(_db.WalFilePath) ? new FileInfo(_db.WalFilePath).Length : 0;

            _setDatabaseStatusLabel.Text =
                $"Snapshot File : {_db.SnapshotFilePath} ({snapSize:N0} bytes, AES-256 + Deflate Binary Encoded)\r\n" +
                $"WAL Log File  : {_db.WalFilePath} ({walSize:N0} bytes, {_db.PendingWalFrames} incremental delta frames)\r\n" +
                $"Active Indexes: Primary Hash (O(1)) + Inverted Prefix/Trigram Search Index + Open-A/R Secondary Index\r\n" +
                $"Records Loaded: {_db.CustomerCount} Customers | {_db.InventoryCount} Physical Inventory Items | {_db.InvoiceCount} Invoices ({_db.OpenInvoiceCount} Open) | {_db.ReceiptCount} Receipts";
        }
    }
    #endregion

    #region Helpers
    /// <summary>
    /// Every field label shares one font and colour. The label is returned, though the callers in
    /// this tab discard it.
    /// </summary>
    private static Label AddFieldLabel(Control parent, string text, int x, int y)
    {
        var lbl = new Label
        {
            Text = text,
            Location = new Point(x, y),
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9.0f, FontStyle.Regular),
            ForeColor = Color.FromArgb(51, 65, 85),
        };
        parent.Controls.Add(lbl);
        return lbl;
    }
    #endregion
}
