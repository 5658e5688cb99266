/*
 * Builds and drives the Reports tab and also fills the receivables aging view. BuildReportsTab
 * creates the controls and stores them in the _rep* fields. PopulateReportCustomersGrid, the print
 * handler and the CSV export handler all read those fields, so the tab must be built first; their
 * null checks return early when it has not been. The customer picker always lists a company-wide
 * row first, and its context menu depends on that row sitting at index 0.
 * RefreshPendingPaymentsReport groups open invoices by customer into aging columns, lists each
 * invoice, and writes overall totals to a banner label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace QuickLedger;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Rebuilds both receivables grids from one fetched invoice list, so the summary rows, detail
    /// rows and banner totals all agree with each other.
    /// </summary>
    private void RefreshPendingPaymentsReport()
    {
        var pendingInvoices = GetFilteredOpenInvoices();

        // Both grids are cleared before refilling, so calling this repeatedly replaces rows rather
        // than appending them.
        _arCustomerSummaryGrid.Rows.Clear();
        _arOpenInvoicesDetailGrid.Rows.Clear();

        // Customers are ordered by their total outstanding balance, largest first, so the biggest
        // debtors lead the summary grid.
        var grouped = pendingInvoices.GroupBy(i => i.CustomerId).OrderByDescending(g => g.Sum(x => x.BalanceDue));

        foreach (var customerGrp in grouped)
        {
            var cust = _db.GetCustomerById(customerGrp.Key);
            // If the customer record is not found, the name falls back to the one stored on the
            // group's first invoice and the phone is left blank.
            var name = cust?.Name ?? customerGrp.First().CustomerName;
            var phone = cust?.Phone ?? "";

            // Balances are split into aging buckets by days past due. For example, an invoice 0
            // days late with 100 due and one 45 days late with 50 due give current 100, 31-60
            // equal to 50, and a total of 150.
            var current = customerGrp.Where(i => i.DaysPastDue == 0).Sum(i => i.BalanceDue);
            var b1 = customerGrp.Where(i => i.DaysPastDue >= 1 && i.DaysPastDue <= 30).Sum(i => i.BalanceDue);
            var b2 = customerGrp.Where(i => i.DaysPastDue >= 31 && i.DaysPastDue <= 60).Sum(i => i.BalanceDue);
            var b3 = customerGrp.Where(i => i.DaysPastDue >= 61 && i.DaysPastDue <= 90).Sum(i => i.BalanceDue);
            var b4 = customerGrp.Where(i => i.DaysPastDue > 90).Sum(i => i.BalanceDue);
            var total = customerGrp.Sum(i => i.BalanceDue);

            _arCustomerSummaryGrid.Rows.Add(
                customerGrp.Key, name, phone,
                current.ToString("C2"), b1.ToString("C2"), b2.ToString("C2"), b3.ToString("C2"), b4.ToString("C2"), total.ToString("C2"));
        }

        // The detail grid lists every invoice in the order the list was returned, not in the
        // grouped order used above.
        foreach (var inv in pendingInvoices)
        {
            _arOpenInvoicesDetailGrid.Rows.Add(
                inv.Id, inv.CustomerId, inv.InvoiceNumber, inv.CustomerName,
                inv.InvoiceDate.ToString("yyyy-MM-dd"), inv.DueDate.ToString("yyyy-MM-dd"),
                inv.DaysPastDue, inv.AgingBucket,
                inv.TotalAmount.ToString("C2"), inv.AmountPaid.ToString("C2"), inv.BalanceDue.ToString("C2"));
        }

        var totalPending = pendingInvoices.Sum(i => i.BalanceDue);
        // Anything at least one day late counts as past due, which covers all four overdue buckets
        // together.
        var totalPastDue = pendingInvoices.Where(i => i.DaysPastDue > 0).Sum(i => i.BalanceDue);
        _arReportBannerLabel.Text = $"RECEIVABLES SUMMARY: Total Pending {totalPending:C2}  |  Past Due {totalPastDue:C2}  ({pendingInvoices.Count} Open Invoices)";
    }

    /// <summary>
    /// Lays out the tab as a horizontal split: the customer picker on top and the report toolbar,
    /// summary strip and result grid below. It also assigns the fields used by the other report
    /// methods.
    /// </summary>
    private TabPage BuildReportsTab()
    {
        var page = new TabPage("Reports") { BackColor = Color.White, Padding = new Padding(10), AutoScroll = true };

        var mainSplitter = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 210 };

        // PANEL 1: CUSTOMER PICKER GRID
        var customerGroup = new GroupBox { Text = "1. Customer List (Select a Customer or '-- All Customers --' Above)", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold), Padding = new Padding(10) };
        _repCustomersGrid = CreateStandardGrid(new Point(10, 24), new Size(1280, 165));
        _repCustomersGrid.Dock = DockStyle.Fill;
        _repCustomersGrid.Columns.Add("CustomerId", "CustomerId");
        // The id column is hidden but still read when a customer is reselected and when rows are
        // looked up.
        _repCustomersGrid.Columns["CustomerId"]!.Visible = false;
        _repCustomersGrid.Columns.Add("Name", "Customer Name");
        _repCustomersGrid.Columns.Add("Contact", "Contact Person");
        _repCustomersGrid.Columns.Add("Phone", "Phone");
        _repCustomersGrid.Columns.Add("Email", "Email");
        _repCustomersGrid.Columns.Add("Terms", "Payment Terms");
        _repCustomersGrid.Columns.Add("OpenBalance", "Current Pending Balance");

        var customerContextMenu = new ContextMenuStrip();
        customerContextMenu.Items.Add("Show Report for Selected Customer", null, (s, e) => RefreshReportsTab());
        // Row 0 is the company-wide row that PopulateReportCustomersGrid always adds first, so
        // selecting it picks all customers.
        customerContextMenu.Items.Add("Select '-- All Customers --'", null, (s, e) =>
        {
            if (_repCustomersGrid.Rows.Count > 0) {
                _repCustomersGrid.ClearSelection();
                _repCustomersGrid.Rows[0].Selected = true;
                // The current cell is placed on the visible Name column, because WinForms does not
                // allow a hidden cell to be the current cell.
                _repCustomersGrid.CurrentCell = _repCustomersGrid.Rows[0].Cells["Name"];
                RefreshReportsTab();
            }
        });
        AttachRightClickContextMenu(_repCustomersGrid, customerContextMenu);

        customerGroup.Controls.Add(_repCustomersGrid);
        mainSplitter.Panel1.Controls.Add(customerGroup);

        // PANEL 2: DYNAMIC REPORT TOOLBAR + OUTPUT
        var reportGroup = new GroupBox { Text = "2. Report Generation Menu & Output", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold), Padding = new Padding(10) };

        var controlBar = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.FromArgb(248, 250, 252), Padding = new Padding(10) };
        // Draws a 6-pixel accent bar along the left edge and a 1-pixel border. The border uses
        // Width-1 and Height-1 so its right and bottom lines stay inside the panel.
        controlBar.Paint += (s, e) => { using var accentBrush = new SolidBrush(Color.FromArgb(217, 119, 6)); using var borderPen = new Pen(Color.FromArgb(203, 213, 225), 1f); e.Graphics.FillRectangle(accentBrush, 0, 0, 6, controlBar.Height); e.Graphics.DrawRectangle(borderPen, 0, 0, controlBar.Width - 1, controlBar.Height - 1); };

        AddFieldLabel(controlBar, "Report Type:", 14, 18);
        _repTypeCombo = new ComboBox { Location = new Point(100, 14), Width = 320, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5f) };
        _repTypeCombo.Items.AddRange(new object[] {
            "1. Sales by Customer Summary",
            "2. Sales & Profit Margin by Inventory Item (Qty & Weight)",
            "3. Receipts & Collections Ledger (By Payment Method)",
            "4. Inventory Valuation & Low-Stock Reorder Report",
            "5. Sales Tax, Discounts & Shipping Summary",
            "6. Customer Credit Limit & Balance Utilization Report"
        });
        // The combo starts on the first report so that SelectedItem is never null after the tab is
        // built.
        _repTypeCombo.SelectedIndex = 0;
        controlBar.Controls.Add(_repTypeCombo);

        _repAllDatesCheck = new CheckBox { Text = "All Dates", Location = new Point(432, 17), AutoSize = true, Checked = true };
        // The date pickers are enabled only when "All Dates" is unchecked. They start disabled to
        // match its default checked state.
        _repAllDatesCheck.CheckedChanged += (s, e) => { _repFromDatePicker.Enabled = !_repAllDatesCheck.Checked; _repToDatePicker.Enabled = !_repAllDatesCheck.Checked; };
        controlBar.Controls.Add(_repAllDatesCheck);

        AddFieldLabel(controlBar, "From:", 515, 18);
        // The From date defaults to 90 days before today and the To date to today.
        _repFromDatePicker = new DateTimePicker { Location = new Point(558, 14), Width = 110, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-90), Enabled = false };
        controlBar.Controls.Add(_repFromDatePicker);

        AddFieldLabel(controlBar, "To:", 676, 18);
        _repToDatePicker = new DateTimePicker { Location = new Point(704, 14), Width = 110, Format = DateTimePickerFormat.Short, Value = DateTime.Today, Enabled = false };
        controlBar.Controls.Add(_repToDatePicker);

        var runBtn = CreateActionButton("Show Report", new Point(826, 11), new Size(135, 36), Color.FromArgb(16, 185, 129));
        runBtn.Click += (s, e) => RefreshReportsTab();
        controlBar.Controls.Add(runBtn);

        var printBtn = CreateActionButton("Print Report...", new Point(970, 11), new Size(135, 36), Color.FromArgb(37, 99, 235));
        printBtn.Click += OnPrintActiveReportClicked;
        controlBar.Controls.Add(printBtn);

        var exportBtn = CreateActionButton("Export CSV...", new Point(1114, 11), new Size(130, 36), Color.FromArgb(100, 116, 139));
        exportBtn.Click += OnExportActiveReportCsvClicked;
        controlBar.Controls.Add(exportBtn);

        // Amber Summary Accent Strip
        var summaryStrip = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.FromArgb(255, 251, 235), Padding = new Padding(14, 10, 8, 4) };
        summaryStrip.Paint += (s, e) => { using var accentBrush = new SolidBrush(Color.FromArgb(217, 119, 6)); using var borderPen = new Pen(Color.FromArgb(253, 230, 138), 1f); e.Graphics.FillRectangle(accentBrush, 0, 0, 6, summaryStrip.Height); e.Graphics.DrawRectangle(borderPen, 0, 0, summaryStrip.Width - 1, summaryStrip.Height - 1); };

        _repSummaryLabel = new Label { AutoSize = true, Location = new Point(14, 11), Font = new Font("Segoe UI Semibold", 9.25f, FontStyle.Bold), ForeColor = Color.FromArgb(146, 64, 14) };
        summaryStrip.Controls.Add(_repSummaryLabel);

        _repGrid = CreateStandardGrid(new Point(10, 110), new Size(1280, 340));
        _repGrid.Dock = DockStyle.Fill;

        var reportContextMenu = new ContextMenuStrip();
        reportContextMenu.Items.Add("Show Report", null, (s, e) => RefreshReportsTab());
        reportContextMenu.Items.Add("Print Report...", null, OnPrintActiveReportClicked);
        reportContextMenu.Items.Add("Export Report to CSV...", null, OnExportActiveReportCsvClicked);
        AttachRightClickContextMenu(_repGrid, reportContextMenu);

        // The controls are added in this order so that the toolbar docks at the top and the
        // summary strip sits below it. BringToFront then makes the Fill-docked grid dock last, so
        // it takes only the space that is left.
        reportGroup.Controls.Add(_repGrid);
        reportGroup.Controls.Add(summaryStrip);
        reportGroup.Controls.Add(controlBar);
        _repGrid.BringToFront();

        mainSplitter.Panel2.Controls.Add(reportGroup);
        page.Controls.Add(mainSplitter);
        return page;
    }

    /// <summary>
    /// Reloads the customer picker while keeping the current selection. A customer that no longer
    /// appears, or no prior selection, falls back to the company-wide row at index 0.
    /// </summary>
    private void PopulateReportCustomersGrid()
    {
        if (_repCustomersGrid == null) return;

        // The customer id is captured before the rows are cleared, because clearing drops the
        // current row.
        string currentSelectedCustomerId = "";
        if (_repCustomersGrid.CurrentRow != null) {
            currentSelectedCustomerId = _repCustomersGrid.CurrentRow.Cells["CustomerId"].Value?.ToString() ?? "";
        }

        _repCustomersGrid.Rows.Clear();

        var allOpenInvoices = _db.GetOpenInvoices(null);
        var companyWideBalance = allOpenInvoices.Sum(i => i.BalanceDue);
        // The company-wide row has an empty id. That keeps it out of the reselect match below, and
        // it still ends up selected as the default index 0.
        _repCustomersGrid.Rows.Add("", "-- All Customers (Company-Wide) --", "All Contacts", "-", "-", "-", companyWideBalance.ToString("C2"));

        foreach (var c in _db.GetAllCustomers(false))
        {
            var balance = _db.GetCustomerOpenBalance(c.Id);
            // Zero payment-term days shows as "Due on Receipt"; any other value shows as "Net"
            // plus the number, for example 30 becomes "Net 30".
            _repCustomersGrid.Rows.Add(c.Id, c.Name, c.ContactPerson, c.Phone, c.Email, c.PaymentTermsDays == 0 ? "Due on Receipt" : "Net " + c.PaymentTermsDays, balance.ToString("C2"));
        }

        int reselectIndex = 0;
        if (!string.IsNullOrEmpty(currentSelectedCustomerId)) {
            for (int i = 0; i < _repCustomersGrid.Rows.Count; i++) {
                string rowId = _repCustomersGrid.Rows[i].Cells["CustomerId"].Value?.ToString() ?? "";
                if (rowId == currentSelectedCustomerId) {
                    reselectIndex = i;
                    break;
                }
            }
        }
        
        if (_repCustomersGrid.Rows.Count > 0) {
            _repCustomersGrid.ClearSelection();
            // The selection is cleared first so that only the restored row is highlighted.
            _repCustomersGrid.Rows[reselectIndex].Selected = true;
            _repCustomersGrid.CurrentCell = _repCustomersGrid.Rows[reselectIndex].Cells["Name"];
        }
    }

    /// <summary>
    /// Prints the report grid using the selected report name as the title, or "Business Report" if
    /// nothing is selected. The summary strip text is passed along as the range argument.
    /// </summary>
    private void OnPrintActiveReportClicked(object? sender, EventArgs e)
    {
        if (_repGrid == null || _repTypeCombo == null) return;
        string title = _repTypeCombo.SelectedItem?.ToString() ?? "Business Report";
        string range = _repSummaryLabel != null ? _repSummaryLabel.Text : "";
        PrintableDocumentGenerator.PrintDataGridReportNative(title, range, _repGrid, _db.Settings);
    }

    /// <summary>
    /// Writes the report grid's visible columns to a user-chosen CSV file. Cancelling the dialog
    /// returns without writing anything.
    /// </summary>
    private void OnExportActiveReportCsvClicked(object? sender, EventArgs e)
    {
        if (_repGrid == null || _repGrid.Columns.Count == 0) return;

        // The default file name carries a year-month-day and hour-minute stamp.
        using var sfd = new SaveFileDialog { Filter = "CSV Spreadsheet (*.csv)|*.csv", FileName = $"ClearLedger_Report_{DateTime.Now:yyyyMMdd_HHmm}.csv" };
        if (sfd.ShowDialog() != DialogResult.OK) return;

        var csv = new System.Text.StringBuilder();
        var headers = new List<string>();
        foreach (DataGridViewColumn col in _repGrid.Columns) {
            // Each field is wrapped in quotes with any inner quotes doubled, so a value like 12"
            // pipe is written as "12"" pipe".
            if (col.Visible) headers.Add("\"" + (col.HeaderText ?? "").Replace("\"", "\"\"") + "\"");
        }
        csv.AppendLine(string.Join(",", headers));

        foreach (DataGridViewRow row in _repGrid.Rows) {
            var rowCells = new List<string>();
            foreach (DataGridViewColumn col in _repGrid.Columns) {
                if (col.Visible) {
                    // Cells are read by column index while walking the same Columns collection as
                    // the headers, which keeps each value under its own header.
                    string val = row.Cells[col.Index].Value?.ToString() ?? "";
                    rowCells.Add("\"" + val.Replace("\"", "\"\"") + "\"");
                }
            }
            csv.AppendLine(string.Join(",", rowCells));
        }

        // Encoding.UTF8 makes WriteAllText put a byte-order mark at the start of the file.
        System.IO.File.WriteAllText(sfd.FileName, csv.ToString(), System.Text.Encoding.UTF8);
        MessageBox.Show("Report exported to:\r\n" + sfd.FileName, "CSV Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
