/*
 * Builds the Receipts tab as a horizontal split: the top holds a receipt-entry group with two
 * overlapping panels, one for paying a customer's open invoices and one for a direct POS sale, and
 * the bottom holds a searchable, type-filtered history grid of saved receipts. The controls are
 * stored in form fields that the wired refresh methods and click handlers read later, so
 * BuildReceiptsTab must run before any of them, including ToggleReceiptModeUI. The mode radio
 * buttons decide which entry panel is visible. POS lines live in _currentPosLines, and the POS
 * grid is rebuilt from that list after every add, edit, removal or clear.
 */
namespace QuickLedger;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Creates every control on the tab, assigns the _rec*, _pos* and _allReceiptsGrid fields and
    /// wires their events, then returns the finished page for the caller to add. The fields are
    /// assigned here and not earlier, so handlers that dereference them with the null-forgiving
    /// operator rely on this method having run first.
    /// </summary>
    private TabPage BuildReceiptsTab()
    {
        var tab = new TabPage("Receipts") { BackColor = Color.White, Padding = new Padding(10) };
        tab.AutoScroll = true;

        // Top: Data Entry Panel + Open Invoices or POS Grid
        // Bottom: Receipts History List
        var splitLayout = new SplitContainer 
        { 
            Dock = DockStyle.Fill, 
            Orientation = Orientation.Horizontal, 
            SplitterDistance = 450 
        };

        // 1. CREATE RECEIPT PANEL
        var panelGroup = new GroupBox 
        { 
            Text = "Create Receipt — Choose Mode: (A) Receive Payment Against Open Invoice(s) OR (B) Direct POS Cash Sale Receipt", 
            Dock = DockStyle.Fill, 
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold), 
            Padding = new Padding(10) 
        };

        // Both radios sit in panelGroup, so WinForms treats them as one group: checking either
        // unchecks the other, and Mode A starts checked to match the POS panel starting hidden.
        _recModeInvoicePaymentRadio = new RadioButton { Text = "Mode A: Invoice Payment Receipt (Pay Open Invoices)", Location = new Point(16, 26), AutoSize = true, Checked = true };
        _recModeDirectPosRadio = new RadioButton { Text = "Mode B: Direct POS / Cash Sales Receipt (Immediate Sale & Stock Deduction)", Location = new Point(380, 26), AutoSize = true };
        // Only Mode A's CheckedChanged is handled, which is enough because every switch between
        // the two radios changes Mode A's checked state.
        _recModeInvoicePaymentRadio.CheckedChanged += (_, _) => ToggleReceiptModeUI();
        panelGroup.Controls.Add(_recModeInvoicePaymentRadio);
        panelGroup.Controls.Add(_recModeDirectPosRadio);

        AddFieldLabel(panelGroup, "Customer:", 16, 60);
        _recCustomerCombo = new ComboBox { Location = new Point(90, 56), Width = 270, DropDownStyle = ComboBoxStyle.DropDownList };
        // Each customer change reloads that customer's open invoices into the payment grid, and
        // the POS totals line, whose tax follows the customer.
        _recCustomerCombo.SelectedIndexChanged += (_, _) => { RefreshReceiptOpenInvoicesForCustomer(); RefreshPosLinesGrid(); };
        panelGroup.Controls.Add(_recCustomerCombo);

        AddFieldLabel(panelGroup, "Method:", 375, 60);
        _recMethodCombo = new ComboBox { Location = new Point(435, 56), Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
        _recMethodCombo.Items.AddRange(new object[] { "Check", "Cash", "Credit Card", "ACH / Wire", "Zelle / Other" });
        // Selecting the first method here, before any handler is attached, makes "Check" the
        // default without raising an event.
        _recMethodCombo.SelectedIndex = 0;
        panelGroup.Controls.Add(_recMethodCombo);

        AddFieldLabel(panelGroup, "Ref / Check #:", 590, 60);
        _recRefText = new TextBox { Location = new Point(685, 56), Width = 140 };
        panelGroup.Controls.Add(_recRefText);

        AddFieldLabel(panelGroup, "Memo / Notes:", 840, 60);
        _recNotesText = new TextBox { Location = new Point(940, 56), Width = 340 };
        panelGroup.Controls.Add(_recNotesText);

        // (A) INVOICE PAYMENT MODE PANEL
        _recInvoicePayPanel = new Panel 
        { 
            Location = new Point(14, 92), 
            Size = new Size(1285, 335), 
            BackColor = Color.White, 
            BorderStyle = BorderStyle.FixedSingle 
        };

        AddFieldLabel(_recInvoicePayPanel, "Lump Sum ($):", 10, 14);
        // The lump sum accepts 0 to 10,000,000 with two decimals; the control itself blocks
        // negative amounts.
        _recLumpSumNum = new NumericUpDown { Location = new Point(108, 10), Width = 110, DecimalPlaces = 2, Minimum = 0, Maximum = 10000000 };
        _recInvoicePayPanel.Controls.Add(_recLumpSumNum);

        var autoAllocBtn = CreateActionButton("Auto-Allocate", new Point(224, 8), new Size(120, 32), Color.FromArgb(71, 85, 105));
        autoAllocBtn.Click += OnAutoAllocatePaymentClicked;
        _recInvoicePayPanel.Controls.Add(autoAllocBtn);

        var completeRowBtn = CreateActionButton("Complete Selected Invoice...", new Point(354, 8), new Size(210, 32), Color.FromArgb(21, 128, 61));
        completeRowBtn.Click += OnCompleteSelectedCustomerOpenInvoiceClicked;
        _recInvoicePayPanel.Controls.Add(completeRowBtn);

        var printRowBtn = CreateActionButton("Print Selected Invoice...", new Point(572, 8), new Size(185, 32), Color.FromArgb(30, 58, 138));
        printRowBtn.Click += OnPrintSelectedCustomerOpenInvoiceClicked;
        _recInvoicePayPanel.Controls.Add(printRowBtn);

        var deleteRowBtn = CreateActionButton("Delete Invoice", new Point(765, 8), new Size(125, 32), Color.FromArgb(185, 28, 28));
        deleteRowBtn.Click += OnDeleteSelectedCustomerOpenInvoiceClicked;
        _recInvoicePayPanel.Controls.Add(deleteRowBtn);

        var savePayBtn = CreateActionButton("Complete Allocated Payment...", new Point(900, 8), new Size(365, 32), Color.FromArgb(4, 120, 87));
        savePayBtn.Click += OnSaveInvoicePaymentReceiptClicked;
        _recInvoicePayPanel.Controls.Add(savePayBtn);

        // ReadOnly is cleared on the grid, but every column except PayNow is marked read-only, so
        // the amount to pay now is the only value a user can type.
        _recOpenInvoicesGrid = CreateStandardGrid(new Point(12, 48), new Size(1255, 275));
        _recOpenInvoicesGrid.ReadOnly = false;
        // The hidden InvoiceId column keeps each row's invoice identity without displaying it.
        _recOpenInvoicesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "InvoiceId", Visible = false });
        _recOpenInvoicesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "InvoiceNum", HeaderText = "Invoice #", ReadOnly = true });
        _recOpenInvoicesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "InvDate", HeaderText = "Invoice Date", ReadOnly = true });
        _recOpenInvoicesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "DueDate", HeaderText = "Due Date", ReadOnly = true });
        _recOpenInvoicesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Aging", HeaderText = "Aging Status", ReadOnly = true });
        _recOpenInvoicesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Original Total", ReadOnly = true });
        _recOpenInvoicesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Balance", HeaderText = "Open Balance Due", ReadOnly = true });
        _recOpenInvoicesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "PayNow", HeaderText = "Amount to Pay Now ($) [Editable]", ReadOnly = false });

        // The right-click menu reuses the same handlers as the Complete, Print and Delete buttons
        // above, so both paths act on the grid in the same way.
        var invoiceContextMenu = new ContextMenuStrip();
        invoiceContextMenu.Items.Add("Complete Invoice (Pay Full Balance & Confirm Print)...", null, OnCompleteSelectedCustomerOpenInvoiceClicked);
        invoiceContextMenu.Items.Add("Print Invoice...", null, OnPrintSelectedCustomerOpenInvoiceClicked);
        invoiceContextMenu.Items.Add(new ToolStripSeparator());
        invoiceContextMenu.Items.Add("Delete Invoice", null, OnDeleteSelectedCustomerOpenInvoiceClicked);
        AttachRightClickContextMenu(_recOpenInvoicesGrid, invoiceContextMenu);
        _recInvoicePayPanel.Controls.Add(_recOpenInvoicesGrid);

        panelGroup.Controls.Add(_recInvoicePayPanel);

        // (B) DIRECT POS MODE PANEL (Initially Hidden)
        _recPosSalePanel = new Panel 
        { 
            Location = new Point(14, 92), 
            Size = new Size(1285, 335), 
            BackColor = Color.FromArgb(250, 250, 250), 
            BorderStyle = BorderStyle.FixedSingle,
            Visible = false
        };

        // The POS panel has the same location and size as the invoice panel, so the two fill the
        // same space and ToggleReceiptModeUI only has to change their visibility.
        AddFieldLabel(_recPosSalePanel, "Search Inventory (Type SKU/Name):", 10, 12);
        // DropDown style allows free typing, and built-in autocomplete is off because TextUpdate
        // runs its own inventory search handler instead.
        _posSearchableItemCombo = new ComboBox { Location = new Point(235, 8), Width = 360, DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.None };
        _posSearchableItemCombo.TextUpdate += OnPosInventorySearchTextUpdate;
        _posSearchableItemCombo.SelectedIndexChanged += OnPosInventoryItemSelected;
        _recPosSalePanel.Controls.Add(_posSearchableItemCombo);

        AddFieldLabel(_recPosSalePanel, "Qty/Weight:", 605, 12);
        // Three decimals and a minimum of 0.001 let weighed goods be entered while preventing a
        // zero quantity.
        _posQtyNum = new NumericUpDown { Location = new Point(685, 8), Width = 85, DecimalPlaces = 3, Minimum = 0.001m, Maximum = 100000, Value = 1.000m };
        _recPosSalePanel.Controls.Add(_posQtyNum);

        AddFieldLabel(_recPosSalePanel, "UoM:", 780, 12);
        _posUomCombo = new ComboBox { Location = new Point(820, 8), Width = 80, DropDownStyle = ComboBoxStyle.DropDownList };
        // When the unit changes, the item is fetched from _db by the selected ComboItem's Id, and
        // its base-unit price is converted into the chosen unit for the price box; nothing happens
        // unless an item and a unit are both selected or if the item is no longer found.
        _posUomCombo.SelectedIndexChanged += (_, _) => {
            if (_posSearchableItemCombo!.SelectedItem is ComboItem ci && _posUomCombo.SelectedItem != null)
            {
                var invItem = _db.GetInventoryItemById(ci.Id);
                if (invItem != null)
                {
                    SetNumericValueSafe(_posPriceNum!, UnitOfMeasureEngine.ConvertUnitPrice(invItem.UnitPrice, invItem.BaseUom, _posUomCombo.SelectedItem.ToString()!));
                }
            }
        };
        _recPosSalePanel.Controls.Add(_posUomCombo);

        AddFieldLabel(_recPosSalePanel, "Price ($):", 910, 12);
        // Price keeps four decimals for fine per-unit pricing; its minimum is the NumericUpDown
        // default of zero.
        _posPriceNum = new NumericUpDown { Location = new Point(975, 8), Width = 95, DecimalPlaces = 4, Maximum = 1000000 };
        _recPosSalePanel.Controls.Add(_posPriceNum);

        // Enter key support for adding POS item quickly
        KeyEventHandler posEnterKeyHandler = (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OnAddPosLineClicked(s!, EventArgs.Empty); } };
        _posQtyNum.KeyDown += posEnterKeyHandler;
        _posPriceNum.KeyDown += posEnterKeyHandler;

        var addPosBtn = CreateActionButton("+ Add POS Item", new Point(1080, 6), new Size(125, 32), Color.FromArgb(4, 120, 87));
        addPosBtn.Click += OnAddPosLineClicked;
        _recPosSalePanel.Controls.Add(addPosBtn);

        var clearPosBtn = CreateActionButton("Clear", new Point(1210, 6), new Size(62, 32), Color.FromArgb(185, 28, 28));
        // Clearing the backing list and then refreshing empties the grid, since the grid only
        // mirrors _currentPosLines.
        clearPosBtn.Click += (_, _) => { _currentPosLines.Clear(); RefreshPosLinesGrid(); };
        _recPosSalePanel.Controls.Add(clearPosBtn);

        // Row N of this grid shows _currentPosLines[N], and the edit and remove handlers below
        // rely on that index alignment.
        _posLinesGrid = CreateStandardGrid(new Point(10, 46), new Size(1260, 230));
        _posLinesGrid.ReadOnly = false;
        _posLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sku", HeaderText = "SKU", ReadOnly = true });
        _posLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Item Name", ReadOnly = true });
        _posLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qty", HeaderText = "Qty / Weight [Edit]", ReadOnly = false });
        _posLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Uom", HeaderText = "Selected UoM", ReadOnly = true });
        _posLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "BaseDeduct", HeaderText = "Stock Deducted (Base UoM)", ReadOnly = true });
        _posLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Price", HeaderText = "Unit Price [Edit]", ReadOnly = false });
        _posLinesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Line Total", ReadOnly = true });

        _posLinesGrid.CellEndEdit += (_, e) => {
            // Ignores header rows and any row without a backing line, such as the new-row
            // placeholder.
            if (e.RowIndex < 0 || e.RowIndex >= _currentPosLines.Count) return;
            var lineItem = _currentPosLines[e.RowIndex];
            var row = _posLinesGrid.Rows[e.RowIndex];

            // The culture's group separators are stripped before parsing, and only a quantity
            // above zero is taken; otherwise the line keeps its old quantity and the refresh shows
            // it again.
            if (decimal.TryParse((row.Cells["Qty"].Value?.ToString() ?? "").Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out decimal q) && q > 0)
            {
                lineItem.Quantity = q;
                // The stock deduction is recalculated from the newly entered quantity and the
                // line's selected unit; if the item can no longer be found, the base quantity
                // falls back to the entered value, so 2.5 becomes 2.5.
                var invItem = _db.GetInventoryItemById(lineItem.ItemId);
                lineItem.BaseUomQuantity = invItem != null ? UnitOfMeasureEngine.ConvertQuantity(q, lineItem.SelectedUom, invItem.BaseUom) : q;
            }
            // Price text may include "$" and group separators, so "$1,250.00" in a comma-grouping
            // culture parses to 1250.00; zero is accepted, while a negative or unparseable entry
            // leaves the old price unchanged.
            if (decimal.TryParse((row.Cells["Price"].Value?.ToString() ?? "").Replace("$", "").Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out decimal p) && p >= 0)
            {
                lineItem.UnitPrice = p;
            }
            // Rebuilding the grid's rows from inside its own CellEndEdit could conflict with the
            // edit that is still finishing, so the refresh is queued on the UI thread to run
            // afterwards.
            BeginInvoke(new Action(RefreshPosLinesGrid));
        };

        var posContextMenu = new ContextMenuStrip();
        posContextMenu.Items.Add("Remove Selected POS Line", null, (_, _) => { 
            // CurrentRow is checked against the list's bounds before RemoveAt, so a placeholder
            // row or an empty grid removes nothing.
            if (_posLinesGrid.CurrentRow != null && _posLinesGrid.CurrentRow.Index >= 0 && _posLinesGrid.CurrentRow.Index < _currentPosLines.Count) 
            { 
                _currentPosLines.RemoveAt(_posLinesGrid.CurrentRow.Index); 
                RefreshPosLinesGrid(); 
            } 
        });
        posContextMenu.Items.Add("Clear All POS Lines", null, (_, _) => { _currentPosLines.Clear(); RefreshPosLinesGrid(); });
        AttachRightClickContextMenu(_posLinesGrid, posContextMenu);
        _recPosSalePanel.Controls.Add(_posLinesGrid);

        // The zero totals are shown only until the first refresh writes the real subtotal, tax and
        // total.
        _posTotalLabel = new Label { Location = new Point(12, 286), Size = new Size(850, 34), Font = new Font("Segoe UI", 11, FontStyle.Bold), Text = "POS Subtotal: $0.00  |  Tax: $0.00  |  TOTAL IMMEDIATE SALE: $0.00" };
        _recPosSalePanel.Controls.Add(_posTotalLabel);

        var completePosBtn = CreateActionButton("Complete Cash Sale & Print Receipt...", new Point(980, 282), new Size(290, 40), Color.FromArgb(4, 120, 87));
        completePosBtn.Click += OnSaveDirectPosReceiptClicked;
        _recPosSalePanel.Controls.Add(completePosBtn);

        panelGroup.Controls.Add(_recPosSalePanel);
        splitLayout.Panel1.Controls.Add(panelGroup);

        // 2. RECEIPTS HISTORY PANEL
        var historyGroup = new GroupBox 
        { 
            Text = "Receipts History (Right-Click Any Receipt to Print or Delete, or Use Action Buttons)", 
            Dock = DockStyle.Fill, 
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold), 
            Padding = new Padding(10) 
        };

        // The action strip is docked to the top, above the history grid, and holds the print,
        // delete, search and type-filter controls.
        var histActionPan = new Panel { Dock = DockStyle.Top, Height = 38 };
        var printSelBtn = CreateActionButton("Print Selected Receipt...", new Point(4, 2), new Size(195, 32), Color.FromArgb(30, 58, 138));
        printSelBtn.Click += OnPrintSelectedReceiptClicked;
        histActionPan.Controls.Add(printSelBtn);

        var deleteReceiptHistoryBtn = CreateActionButton("Delete Selected Receipt", new Point(208, 2), new Size(190, 32), Color.FromArgb(185, 28, 28));
        deleteReceiptHistoryBtn.Click += OnDeleteSelectedReceiptClicked;
        histActionPan.Controls.Add(deleteReceiptHistoryBtn);

        AddFieldLabel(histActionPan, "Search Receipts:", 425, 8);
        _recHistorySearchBox = new TextBox { Location = new Point(535, 4), Width = 240 };
        // Every keystroke in the search box re-filters the history grid, and changing the type
        // filter does the same.
        _recHistorySearchBox.TextChanged += (_, _) => RefreshReceiptsHistoryGrid();
        histActionPan.Controls.Add(_recHistorySearchBox);

        AddFieldLabel(histActionPan, "Type:", 790, 8);
        _recHistoryTypeFilterCombo = new ComboBox { Location = new Point(835, 4), Width = 175, DropDownStyle = ComboBoxStyle.DropDownList };
        // Index 0, "All Receipts", is selected before the handler is attached, so the history is
        // unfiltered at first and no refresh is raised here.
        _recHistoryTypeFilterCombo.Items.AddRange(new object[] { "All Receipts", "Invoice Payment", "Direct POS Cash Sale" });
        _recHistoryTypeFilterCombo.SelectedIndex = 0;
        _recHistoryTypeFilterCombo.SelectedIndexChanged += (_, _) => RefreshReceiptsHistoryGrid();
        histActionPan.Controls.Add(_recHistoryTypeFilterCombo);

        _allReceiptsGrid = CreateStandardGrid(new Point(10, 62), new Size(1285, 190));
        _allReceiptsGrid.Dock = DockStyle.Fill;
        // The hidden Id column carries the receipt's identity for the print and delete handlers
        // without showing it.
        _allReceiptsGrid.Columns.Add("Id", "Id"); _allReceiptsGrid.Columns["Id"].Visible = false;
        _allReceiptsGrid.Columns.Add("Number", "Receipt #");
        _allReceiptsGrid.Columns.Add("Type", "Receipt Type");
        _allReceiptsGrid.Columns.Add("Customer", "Customer");
        _allReceiptsGrid.Columns.Add("Date", "Date");
        _allReceiptsGrid.Columns.Add("Method", "Payment Method");
        _allReceiptsGrid.Columns.Add("Ref", "Reference #");
        _allReceiptsGrid.Columns.Add("Details", "Applied Invoices / POS Items");
        _allReceiptsGrid.Columns.Add("Total", "Total Paid");

        // A double-click on the history grid goes through the same handler as the Print button and
        // menu item.
        _allReceiptsGrid.CellDoubleClick += (s, e) => OnPrintSelectedReceiptClicked(s, e);

        var receiptsContextMenu = new ContextMenuStrip();
        receiptsContextMenu.Items.Add("Print Selected Receipt...", null, OnPrintSelectedReceiptClicked);
        receiptsContextMenu.Items.Add(new ToolStripSeparator());
        receiptsContextMenu.Items.Add("Delete Selected Receipt", null, OnDeleteSelectedReceiptClicked);
        AttachRightClickContextMenu(_allReceiptsGrid, receiptsContextMenu);

        // WinForms docks controls from the back of the z-order forward; BringToFront moves the
        // Fill grid to the front so the Top action strip claims its band first and the grid fills
        // only the space left below it.
        historyGroup.Controls.Add(_allReceiptsGrid);
        historyGroup.Controls.Add(histActionPan);
        _allReceiptsGrid.BringToFront();
        
        splitLayout.Panel2.Controls.Add(historyGroup);

        tab.Controls.Add(splitLayout);
        return tab;
    }

    /// <summary>
    /// Shows exactly one entry panel, based only on Mode A's checked state, so the same method
    /// handles switching to either mode; it dereferences fields that BuildReceiptsTab assigns.
    /// </summary>
    private void ToggleReceiptModeUI()
    {
        bool isInvoicePayment = _recModeInvoicePaymentRadio!.Checked;
        _recInvoicePayPanel!.Visible = isInvoicePayment;
        _recPosSalePanel!.Visible = !isInvoicePayment;
    }
}
