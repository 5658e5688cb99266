/*
 * Builds the Invoices tab: a horizontal split with an invoice editor on top and a filterable list
 * of saved invoices below. BuildInvoicingTab creates the controls, keeps most of them in form
 * fields that other MainForm members use, and wires their events to handlers such as
 * RecalculateDraftInvoiceUI, RefreshInvoiceLinesGrid and RefreshInvoicesHistoryGrid. Draft line
 * items are held in _currentInvoiceLines, and the lines grid is redrawn from that list, so a grid
 * row index is used as the list index. A null _editingInvoiceId marks a new invoice, which turns
 * on automatic due-date defaulting. _db must already be set, because the default tax rate is read
 * from its settings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickLedger
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Creates the whole tab and returns it without attaching it, so the caller adds it to a
        /// TabControl. Event handlers are attached as each control is built, so handlers can fire
        /// before later fields are assigned.
        /// </summary>
        private TabPage BuildInvoicingTab()
        {
            var invoicingPage = new TabPage("Invoices") { BackColor = Color.White, Padding = new Padding(10), AutoScroll = true };
            // With Horizontal orientation, SplitterDistance is the height of the top panel, which
            // holds the editor. The bottom panel holds the history list.
            var sc = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 465 };

            _invEditorGroup = new GroupBox { Text = "Invoice Builder — New Invoice", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold), Padding = new Padding(10) };

            // ROW 1: Customer, Dates, Status, Notes
            AddFieldLabel(_invEditorGroup, "Customer:", 16, 28);
            _invCustomerCombo = new ComboBox { Location = new Point(92, 24), Width = 280, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5f) };
            _invCustomerCombo.SelectedIndexChanged += (s, e) => {
                // Only for a new invoice does choosing a customer reset the due date to the
                // invoice day plus 30. The picker null checks are needed because both pickers are
                // created after this combo, so the handler can run before they exist.
                if (_invCustomerCombo.SelectedItem is ComboItem ci && _editingInvoiceId == null && _invDatePicker != null && _invDueDatePicker != null) _invDueDatePicker.Value = _invDatePicker.Value.Date.AddDays(30);
                // Totals are recalculated only when a real ComboItem is selected. A cleared
                // selection (null) skips the recalculation.
                if (_invCustomerCombo.SelectedItem is ComboItem) RecalculateDraftInvoiceUI();
            };
            _invEditorGroup.Controls.Add(_invCustomerCombo);

            AddFieldLabel(_invEditorGroup, "Inv Date:", 390, 28);
            _invDatePicker = new DateTimePicker { Location = new Point(455, 24), Width = 125, Format = DateTimePickerFormat.Short, Value = DateTime.Today, Font = new Font("Segoe UI", 9.5f) };
            // For a new invoice, changing the invoice date moves the due date to that day plus 30.
            // A loaded invoice keeps its stored due date. The due-date picker has no handler of
            // its own, so a manual due date stays until the invoice date or customer changes
            // again.
            _invDatePicker.ValueChanged += (s, e) => { if (_editingInvoiceId == null && _invDueDatePicker != null) _invDueDatePicker.Value = _invDatePicker.Value.Date.AddDays(30); };
            _invEditorGroup.Controls.Add(_invDatePicker);

            AddFieldLabel(_invEditorGroup, "Due Date:", 595, 28);
            _invDueDatePicker = new DateTimePicker { Location = new Point(665, 24), Width = 125, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(30), Font = new Font("Segoe UI", 9.5f) };
            _invEditorGroup.Controls.Add(_invDueDatePicker);

            AddFieldLabel(_invEditorGroup, "Status:", 805, 28);
            _invStatusCombo = new ComboBox { Location = new Point(860, 24), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5f) };
            // Index 0 ("Open") is the default status. The history filter below uses the same names
            // in the same order, with "All Statuses" added at index 0.
            _invStatusCombo.Items.AddRange(new object[] { "Open", "Partial", "Paid", "Draft", "Void" });
            _invStatusCombo.SelectedIndex = 0;
            _invEditorGroup.Controls.Add(_invStatusCombo);

            AddFieldLabel(_invEditorGroup, "Notes:", 995, 28);
            _invNotesText = new TextBox { Location = new Point(1045, 24), Width = 250, Font = new Font("Segoe UI", 9.5f) };
            _invEditorGroup.Controls.Add(_invNotesText);

            var itemsPanel = new Panel { Location = new Point(14, 60), Size = new Size(1285, 86), BackColor = Color.FromArgb(250, 250, 250), BorderStyle = BorderStyle.FixedSingle };

            AddFieldLabel(itemsPanel, "Search Inventory (Type SKU or Name):", 10, 8);
            // DropDown style allows free typing. Built-in autocomplete is off, so typed text is
            // handled only by OnInvoiceInventorySearchTextUpdate, and picking an entry goes to
            // OnInvoiceInventoryItemSelected.
            _invSearchableItemCombo = new ComboBox
            {
                Location = new Point(10, 28),
                Width = 395,
                DropDownStyle = ComboBoxStyle.DropDown,
                AutoCompleteMode = AutoCompleteMode.None,
                Font = new Font("Segoe UI", 9.5f)
            };
            _invSearchableItemCombo.TextUpdate += OnInvoiceInventorySearchTextUpdate;
            _invSearchableItemCombo.SelectedIndexChanged += OnInvoiceInventoryItemSelected;
            itemsPanel.Controls.Add(_invSearchableItemCombo);

            AddFieldLabel(itemsPanel, "Description:", 415, 8);
            _invLineDescText = new TextBox { Location = new Point(415, 28), Width = 210, Font = new Font("Segoe UI", 9.5f) };
            itemsPanel.Controls.Add(_invLineDescText);

            AddFieldLabel(itemsPanel, "Qty / Weight:", 635, 8);
            // Quantity accepts 0.001 to 1,000,000 with three decimals, so weights such as 2.125
            // can be entered but zero cannot. Each change refreshes the unit-of-measure preview.
            _invLineQtyNum = new NumericUpDown { Location = new Point(635, 28), Width = 95, DecimalPlaces = 3, Minimum = 0.001m, Maximum = 1000000m, Value = 1.000m, Increment = 0.5m, Font = new Font("Segoe UI", 9.5f) };
            _invLineQtyNum.ValueChanged += (s, e) => UpdateInvoiceLineUomPreview();
            itemsPanel.Controls.Add(_invLineQtyNum);

            AddFieldLabel(itemsPanel, "Unit (UoM):", 740, 8);
            // The list allows no free typing. Changes go to OnInvoiceLineUomChanged.
            _invLineUomCombo = new ComboBox { Location = new Point(740, 28), Width = 90, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5f) };
            _invLineUomCombo.SelectedIndexChanged += OnInvoiceLineUomChanged;
            itemsPanel.Controls.Add(_invLineUomCombo);

            AddFieldLabel(itemsPanel, "Unit Price ($):", 840, 8);
            // Price allows four decimals and zero. A line priced 0.1250 with quantity 8 therefore
            // keeps its sub-cent precision until the line total is computed elsewhere.
            _invLinePriceNum = new NumericUpDown { Location = new Point(840, 28), Width = 105, DecimalPlaces = 4, Minimum = 0m, Maximum = 1000000m, Increment = 1.0m, Font = new Font("Segoe UI", 9.5f) };
            itemsPanel.Controls.Add(_invLinePriceNum);

            AddFieldLabel(itemsPanel, "Disc %:", 955, 8);
            // Line discount is a percentage from 0 to 100 with one decimal.
            _invLineDiscPercentNum = new NumericUpDown { Location = new Point(955, 28), Width = 70, DecimalPlaces = 1, Minimum = 0m, Maximum = 100m, Font = new Font("Segoe UI", 9.5f) };
            itemsPanel.Controls.Add(_invLineDiscPercentNum);

            _invLineTaxableCheck = new CheckBox { Text = "Tax", Location = new Point(1035, 30), AutoSize = true, Checked = true, Font = new Font("Segoe UI", 9f) };
            itemsPanel.Controls.Add(_invLineTaxableCheck);

            // Pressing Enter in the description, quantity, price or discount field adds the line
            // as if "+ Add Line" were clicked. SuppressKeyPress keeps the control from also
            // handling the key. The search combo and the UoM combo are not wired, so Enter there
            // does not add a line.
            KeyEventHandler enterAddLine = (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OnAddInvoiceLineClicked(s, EventArgs.Empty); } };
            _invLineDescText.KeyDown += enterAddLine;
            _invLineQtyNum.KeyDown += enterAddLine;
            _invLinePriceNum.KeyDown += enterAddLine;
            _invLineDiscPercentNum.KeyDown += enterAddLine;

            var addLineBtn = CreateActionButton("+ Add Line", new Point(1095, 24), new Size(95, 32), Color.FromArgb(30, 64, 175));
            addLineBtn.Click += OnAddInvoiceLineClicked;
            itemsPanel.Controls.Add(addLineBtn);

            var rmLineBtn = CreateActionButton("Remove", new Point(1196, 24), new Size(78, 32), Color.FromArgb(185, 28, 28));
            // Removes the list entry at the grid's current row index, then redraws the grid. The
            // bounds check skips any current row that has no matching entry in
            // _currentInvoiceLines.
            rmLineBtn.Click += (s, e) => { if (_invLinesGrid.CurrentRow != null && _invLinesGrid.CurrentRow.Index >= 0 && _invLinesGrid.CurrentRow.Index < _currentInvoiceLines.Count) { _currentInvoiceLines.RemoveAt(_invLinesGrid.CurrentRow.Index); RefreshInvoiceLinesGrid(); } };
            itemsPanel.Controls.Add(rmLineBtn);

            _invConversionHintLabel = new Label { Text = "Tip: Type in Search Inventory to autocomplete, or press Enter in Qty/Price to add the line immediately. You can also edit Qty, Price, or Disc% directly in the table below.", Location = new Point(10, 60), AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Font = new Font("Segoe UI", 8.5f, FontStyle.Italic) };
            itemsPanel.Controls.Add(_invConversionHintLabel);

            // The top-left anchor keeps the fixed-size panel from stretching or moving when the
            // form is resized.
            itemsPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _invEditorGroup.Controls.Add(itemsPanel);

            // The grid is editable, but only the Desc, Qty, Price and Disc columns accept input.
            // The column Names are the keys used when rows are read or filled.
            _invLinesGrid = CreateStandardGrid(new Point(14, 154), new Size(1285, 195));
            _invLinesGrid.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _invLinesGrid.ReadOnly = false;
            _invLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sku", HeaderText = "SKU", ReadOnly = true });
            _invLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ItemName", HeaderText = "Item Name", ReadOnly = true });
            _invLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Desc", HeaderText = "Description", ReadOnly = false });
            _invLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qty", HeaderText = "Qty / Weight [Edit]", ReadOnly = false });
            _invLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Uom", HeaderText = "Selected UoM", ReadOnly = true });
            // Shows how much stock the line removes, expressed in the item's base unit, which can
            // differ from the selected UoM.
            _invLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "BaseDeduct", HeaderText = "Stock Deduction (Base UoM)", ReadOnly = true });
            _invLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Price", HeaderText = "Unit Price [Edit]", ReadOnly = false });
            _invLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Disc", HeaderText = "Disc % [Edit]", ReadOnly = false });
            _invLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tax", HeaderText = "Taxable", ReadOnly = true });
            _invLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Line Total", ReadOnly = true });

            // Grid edits are applied back to the draft lines after each cell edit is committed.
            _invLinesGrid.CellEndEdit += OnInvoiceLinesGridCellEndEdit;
            _invEditorGroup.Controls.Add(_invLinesGrid);

            var footerPanel = new Panel { Location = new Point(14, 356), Size = new Size(1285, 92), BackColor = Color.FromArgb(241, 245, 249), BorderStyle = BorderStyle.FixedSingle };
            
            _invDiscountPanel = new Panel { Location = new Point(8, 8), Size = new Size(265, 36) };
            AddFieldLabel(_invDiscountPanel, "Inv Discount:", 2, 8);
            _invDiscountModeCombo = new ComboBox { Location = new Point(90, 4), Width = 65, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 is "%" and index 1 is "$". Changing the mode triggers a recalculation of the
            // totals.
            _invDiscountModeCombo.Items.AddRange(new[] { "%", "$" });
            _invDiscountModeCombo.SelectedIndex = 0;
            _invDiscountModeCombo.SelectedIndexChanged += (s, e) => RecalculateDraftInvoiceUI();
            _invDiscountPanel.Controls.Add(_invDiscountModeCombo);
            // The same 0–100,000 range applies in both discount modes. RecalculateDraftInvoiceUI
            // decides how the value is applied, based on the mode combo.
            _invDiscountValNum = new NumericUpDown { Location = new Point(160, 4), Width = 95, DecimalPlaces = 2, Minimum = 0m, Maximum = 100000m };
            _invDiscountValNum.ValueChanged += (s, e) => RecalculateDraftInvoiceUI();
            _invDiscountPanel.Controls.Add(_invDiscountValNum);
            footerPanel.Controls.Add(_invDiscountPanel);

            _invTaxPanel = new Panel { Location = new Point(280, 8), Size = new Size(200, 36) };
            AddFieldLabel(_invTaxPanel, "Tax Rate (%):", 2, 8);
            // The initializer sets Minimum and Maximum before Value. A DefaultTaxRatePercent
            // outside 0–50 therefore makes the NumericUpDown throw ArgumentOutOfRangeException
            // while the tab is being built.
            _invTaxRateNum = new NumericUpDown { Location = new Point(92, 4), Width = 95, DecimalPlaces = 3, Minimum = 0m, Maximum = 50m, Value = _db.Settings.DefaultTaxRatePercent };
            _invTaxRateNum.ValueChanged += (s, e) => RecalculateDraftInvoiceUI();
            _invTaxPanel.Controls.Add(_invTaxRateNum);
            footerPanel.Controls.Add(_invTaxPanel);

            _invShippingPanel = new Panel { Location = new Point(485, 8), Size = new Size(200, 36) };
            AddFieldLabel(_invShippingPanel, "Shipping ($):", 2, 8);
            // Shipping is a flat dollar amount. Like the discount and tax fields, every change
            // recalculates the totals.
            _invShippingNum = new NumericUpDown { Location = new Point(92, 4), Width = 95, DecimalPlaces = 2, Minimum = 0m, Maximum = 100000m };
            _invShippingNum.ValueChanged += (s, e) => RecalculateDraftInvoiceUI();
            _invShippingPanel.Controls.Add(_invShippingNum);
            footerPanel.Controls.Add(_invShippingPanel);

            // This is placeholder text showing the summary format. RecalculateDraftInvoiceUI
            // replaces it when totals are computed.
            _invTotalsSummaryLabel = new Label { Location = new Point(10, 50), Size = new Size(760, 40), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), Text = "Subtotal: $0.00   |   Discount: $0.00   |   Tax: $0.00   |   Shipping: $0.00   |   TOTAL: $0.00" };
            footerPanel.Controls.Add(_invTotalsSummaryLabel);

            _saveInvBtn = CreateActionButton("Create", new Point(980, 22), new Size(140, 42), Color.FromArgb(15, 23, 42));
            _saveInvBtn.Click += OnSaveInvoiceClicked;
            footerPanel.Controls.Add(_saveInvBtn);

            var clrInvBtn = CreateActionButton("Clear", new Point(1130, 22), new Size(140, 42), Color.White);
            // Clear resets the editor through ResetInvoiceBuilder, not by clearing only the lines.
            clrInvBtn.Click += (s, e) => ResetInvoiceBuilder();
            footerPanel.Controls.Add(clrInvBtn);

            footerPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _invEditorGroup.Controls.Add(footerPanel);

            sc.Panel1.Controls.Add(_invEditorGroup);

            var linesMenu = new ContextMenuStrip();
            // Uses the same bounds-checked removal as the Remove button, then redraws the grid
            // from the list.
            linesMenu.Items.Add("Remove Selected Line Item", null, (s, e) => { if (_invLinesGrid.CurrentRow != null && _invLinesGrid.CurrentRow.Index >= 0 && _invLinesGrid.CurrentRow.Index < _currentInvoiceLines.Count) { _currentInvoiceLines.RemoveAt(_invLinesGrid.CurrentRow.Index); RefreshInvoiceLinesGrid(); } });
            // Empties the whole draft list, then redraws the grid so it matches the list.
            linesMenu.Items.Add("Clear All Line Items", null, (s, e) => { _currentInvoiceLines.Clear(); RefreshInvoiceLinesGrid(); });
            AttachRightClickContextMenu(_invLinesGrid, linesMenu);

            var historyGroup = new GroupBox { Text = "All Saved Invoices", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold), Padding = new Padding(10) };

            var toolsPanel = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(0, 2, 0, 4) };
            var btnLoadEditInv = CreateActionButton("Load", new Point(4, 2), new Size(120, 32), Color.White);
            // Load reuses the double-click handler, passing fake event args for column 0 of the
            // current row. Without a selected row it shows a message instead.
            btnLoadEditInv.Click += (s, e) => { if (_allInvoicesGrid.CurrentRow != null) OnInvoiceHistoryRowDoubleClicked(_allInvoicesGrid, new DataGridViewCellEventArgs(0, _allInvoicesGrid.CurrentRow.Index)); else MessageBox.Show("Select an invoice in the table first.", "Select Invoice", MessageBoxButtons.OK, MessageBoxIcon.Information); };
            toolsPanel.Controls.Add(btnLoadEditInv);

            var btnPrintInv = CreateActionButton("Print", new Point(132, 2), new Size(120, 32), Color.White);
            btnPrintInv.Click += OnPrintSelectedInvoiceClicked;
            toolsPanel.Controls.Add(btnPrintInv);

            var btnCompleteInv = CreateActionButton("Complete", new Point(260, 2), new Size(130, 32), Color.FromArgb(15, 23, 42));
            // The invoice is identified by the hidden Id cell, not by the visible invoice number.
            // That Id string is passed to the completion dialog.
            btnCompleteInv.Click += (s, e) => { if (_allInvoicesGrid.CurrentRow == null) { MessageBox.Show("Select an invoice in the table first.", "Select Invoice", MessageBoxButtons.OK, MessageBoxIcon.Information); return; } string iId = _allInvoicesGrid.CurrentRow.Cells["Id"].Value?.ToString()!; CompleteInvoiceWithConfirmationDialog(iId); };
            toolsPanel.Controls.Add(btnCompleteInv);

            var btnDelInv = CreateActionButton("Delete Selected", new Point(398, 2), new Size(145, 32), Color.White);
            btnDelInv.Click += OnDeleteSelectedInvoiceClicked;
            toolsPanel.Controls.Add(btnDelInv);

            AddFieldLabel(toolsPanel, "Search Invoices:", 570, 8);
            _invHistorySearchBox = new TextBox { Location = new Point(680, 4), Width = 240 };
            // Every keystroke re-runs RefreshInvoicesHistoryGrid, which applies this text together
            // with the status filter.
            _invHistorySearchBox.TextChanged += (s, e) => RefreshInvoicesHistoryGrid();
            toolsPanel.Controls.Add(_invHistorySearchBox);

            AddFieldLabel(toolsPanel, "Status:", 935, 8);
            _invHistoryStatusFilterCombo = new ComboBox { Location = new Point(988, 4), Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0, "All Statuses", is selected by default and shows every invoice. The other
            // entries match the editor's status names.
            _invHistoryStatusFilterCombo.Items.AddRange(new object[] { "All Statuses", "Open", "Partial", "Paid", "Draft", "Void" });
            _invHistoryStatusFilterCombo.SelectedIndex = 0;
            _invHistoryStatusFilterCombo.SelectedIndexChanged += (s, e) => RefreshInvoicesHistoryGrid();
            toolsPanel.Controls.Add(_invHistoryStatusFilterCombo);

            // The location and size passed here have no effect once Dock is set to Fill.
            _allInvoicesGrid = CreateStandardGrid(new Point(12, 64), new Size(1285, 200));
            _allInvoicesGrid.Dock = DockStyle.Fill;
            _allInvoicesGrid.Columns.Add("Id", "Id");
            // The Id column stays hidden, but the Complete actions read it and the Load actions
            // rely on it through the row they pass.
            _allInvoicesGrid.Columns["Id"].Visible = false;
            _allInvoicesGrid.Columns.Add("Number", "Invoice #");
            _allInvoicesGrid.Columns.Add("Customer", "Customer");
            _allInvoicesGrid.Columns.Add("Date", "Invoice Date");
            _allInvoicesGrid.Columns.Add("DueDate", "Due Date");
            _allInvoicesGrid.Columns.Add("Status", "Status");
            _allInvoicesGrid.Columns.Add("Total", "Total Amount");
            _allInvoicesGrid.Columns.Add("Paid", "Amount Paid");
            _allInvoicesGrid.Columns.Add("Balance", "Balance Due");
            _allInvoicesGrid.Columns.Add("Aging", "Aging");
            // Double-clicking any cell loads that invoice. The Load button and the Load menu item
            // call this same handler.
            _allInvoicesGrid.CellDoubleClick += OnInvoiceHistoryRowDoubleClicked;

            var invMenu = new ContextMenuStrip();
            invMenu.Items.Add("Load", null, (s, e) => { if (_allInvoicesGrid.CurrentRow != null) OnInvoiceHistoryRowDoubleClicked(_allInvoicesGrid, new DataGridViewCellEventArgs(0, _allInvoicesGrid.CurrentRow.Index)); });
            invMenu.Items.Add("Print...", null, OnPrintSelectedInvoiceClicked);
            // Unlike the Complete button, this menu item quietly does nothing when no row is
            // selected.
            invMenu.Items.Add("Complete...", null, (s, e) => { if (_allInvoicesGrid.CurrentRow == null) return; string iId = _allInvoicesGrid.CurrentRow.Cells["Id"].Value?.ToString()!; CompleteInvoiceWithConfirmationDialog(iId); });
            invMenu.Items.Add(new ToolStripSeparator());
            invMenu.Items.Add("Delete Selected", null, OnDeleteSelectedInvoiceClicked);
            AttachRightClickContextMenu(_allInvoicesGrid, invMenu);

            historyGroup.Controls.Add(_allInvoicesGrid);
            historyGroup.Controls.Add(toolsPanel);
            // The grid is added before the Top-docked tools panel. BringToFront moves it to the
            // front of the z-order, so docking lays out the tools panel first and the grid fills
            // only the space left. Without this, the toolbar would overlap the top of the grid.
            _allInvoicesGrid.BringToFront();
            sc.Panel2.Controls.Add(historyGroup);

            invoicingPage.Controls.Add(sc);
            return invoicingPage;
        }
    }
}
