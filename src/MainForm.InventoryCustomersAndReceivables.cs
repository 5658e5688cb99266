/*
 * Lets the user edit and delete inventory items, and builds two tabs: one to manage customers and
 * one for accounts receivable. Double-clicking a grid row copies a record into the input controls
 * and sets an editing-id field. Saving reads the controls back into a record, upserts it, resets
 * the form and refreshes every view. Deleting asks for confirmation, deletes through _db, clears
 * the form if that record was loaded, and then refreshes. Several menu actions switch to tab index
 * 1, turn on invoice-payment mode and select the matching customer in _recCustomerCombo.
 * GetFilteredOpenInvoices applies the receivables tab's customer and bucket filters for printing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QuickLedger
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Loads the double-clicked item into the inventory inputs and records its Id in
        /// _editingItemId, which marks the form as editing that item rather than creating a new
        /// one.
        /// </summary>
        private void OnInventoryGridRowDoubleClicked(object? sender, DataGridViewCellEventArgs e)
        {
            // A double-click on the column header row arrives with RowIndex -1, so nothing is
            // loaded.
            if (e.RowIndex < 0) return;
            string? id = _inventoryGrid.Rows[e.RowIndex].Cells["Id"].Value?.ToString();
            // The Id comes from the hidden Id column. If that cell is empty or the item no longer
            // exists, the lookup gives null and the form is left untouched.
            InventoryItem? item = _db.GetInventoryItemById(id);
            if (item == null) return;

            _editingItemId = item.Id;
            _itemSkuText.Text = item.Sku;
            _itemNameText.Text = item.Name;
            _itemCategoryText.Text = item.Category;
            _itemDescText.Text = item.Description;
            // This cast depends on the combo's entries being in the same order as the
            // MeasureCategory enum's numeric values. Reordering either one would select the wrong
            // category.
            _itemMeasureCatCombo.SelectedIndex = (int)item.MeasureCategory;
            _itemBaseUomCombo.SelectedItem = item.BaseUom;
            // The numeric fields are set through SetNumericValueSafe instead of by writing Value
            // directly. A direct NumericUpDown.Value assignment throws when the value is outside
            // Minimum..Maximum.
            SetNumericValueSafe(_itemCostNum, item.UnitCost);
            SetNumericValueSafe(_itemPriceNum, item.UnitPrice);
            SetNumericValueSafe(_itemStockNum, item.StockOnHand);
            SetNumericValueSafe(_itemReorderNum, item.ReorderPoint);
            _itemTaxableCheck.Checked = item.IsTaxable;
        }

        /// <summary>
        /// Deletes the item on the grid's current row after a Yes/No confirmation. It is used both
        /// by a button and by a context menu entry, so it reads the current row rather than any
        /// event arguments.
        /// </summary>
        private void OnDeleteSelectedInventoryItemClicked(object? sender, EventArgs e)
        {
            // CurrentRow is null when the grid has no rows or no current cell.
            if (_inventoryGrid.CurrentRow == null)
            {
                MessageBox.Show("Please select an inventory item in the table first.", "Select Inventory Item", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string? id = _inventoryGrid.CurrentRow.Cells["Id"].Value?.ToString();
            InventoryItem? item = _db.GetInventoryItemById(id);
            if (item == null) return;

            DialogResult confirm = MessageBox.Show($"Are you sure you want to delete inventory item [{item.Sku}] {item.Name}?", "Confirm Delete Inventory Item", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes) return;

            // DeleteInventoryItem returns false and sets the error text when the item cannot be
            // deleted. That text is shown as it is.
            if (_db.DeleteInventoryItem(id, out string error))
            {
                // Clears the form only when it holds the item that was just deleted, so the form
                // no longer refers to a removed Id. A form loaded with a different item is left as
                // it is.
                if (_editingItemId == id) ResetInventoryForm();
                RefreshAllViews();
            }
            else
            {
                MessageBox.Show(error, "Delete Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the customer tab: an input group docked at the top with fields, buttons and a
        /// search box, above a grid that fills the rest. The grid has its own double-click handler
        /// and right-click menu.
        /// </summary>
        private TabPage BuildCustomersTab()
        {
            TabPage tab = new TabPage("Customer Management") { BackColor = Color.White, Padding = new Padding(10), AutoScroll = true };

            var customerInputGroup = new GroupBox { Text = "Add / Edit Customer Profile & Payment Terms", Dock = DockStyle.Top, Height = 175, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold) };
            // This hidden box carries the customer's existing code from loading to saving. When it
            // is blank, OnSaveCustomerClicked generates a new code.
            _custCodeText = new TextBox { Visible = false }; // Internal tracking only

            AddFieldLabel(customerInputGroup, "Company / Name:", 16, 30);
            _custNameText = new TextBox { Location = new Point(136, 26), Width = 320 };
            customerInputGroup.Controls.Add(_custNameText);

            AddFieldLabel(customerInputGroup, "Contact:", 475, 30);
            _custContactText = new TextBox { Location = new Point(540, 26), Width = 210 };
            customerInputGroup.Controls.Add(_custContactText);

            AddFieldLabel(customerInputGroup, "Phone:", 770, 30);
            _custPhoneText = new TextBox { Location = new Point(825, 26), Width = 165 };
            customerInputGroup.Controls.Add(_custPhoneText);

            AddFieldLabel(customerInputGroup, "Email:", 1010, 30);
            _custEmailText = new TextBox { Location = new Point(1060, 26), Width = 235 };
            customerInputGroup.Controls.Add(_custEmailText);

            AddFieldLabel(customerInputGroup, "Billing Addr:", 16, 72);
            _custBillingText = new TextBox { Location = new Point(105, 68), Width = 330 };
            customerInputGroup.Controls.Add(_custBillingText);

            AddFieldLabel(customerInputGroup, "Shipping Addr:", 450, 72);
            _custShippingText = new TextBox { Location = new Point(550, 68), Width = 330 };
            customerInputGroup.Controls.Add(_custShippingText);

            AddFieldLabel(customerInputGroup, "Net Days:", 895, 72);
            // The range is 0 to 365 days (Minimum keeps its default of 0). The starting value of
            // 30 matches the one ResetCustomerForm restores.
            _custTermsNum = new NumericUpDown { Location = new Point(965, 68), Width = 70, Maximum = 365, Value = 30 };
            customerInputGroup.Controls.Add(_custTermsNum);

            AddFieldLabel(customerInputGroup, "Credit Limit:", 1050, 72);
            // The limit ranges from 0 to 10,000,000 and the arrows step by 1000. The default of
            // 15000 matches ResetCustomerForm.
            _custCreditLimitNum = new NumericUpDown { Location = new Point(1140, 68), Width = 120, Maximum = 10000000, Value = 15000, Increment = 1000 };
            customerInputGroup.Controls.Add(_custCreditLimitNum);

            _custTaxExemptCheck = new CheckBox { Text = "Tax Exempt Customer", Location = new Point(16, 118), AutoSize = true };
            customerInputGroup.Controls.Add(_custTaxExemptCheck);

            var saveCustomerBtn = CreateActionButton("Save Customer", new Point(185, 112), new Size(150, 38), Color.FromArgb(30, 64, 175));
            saveCustomerBtn.Click += OnSaveCustomerClicked;
            customerInputGroup.Controls.Add(saveCustomerBtn);

            var newCustomerBtn = CreateActionButton("New / Clear", new Point(343, 112), new Size(115, 38), Color.FromArgb(71, 85, 105));
            newCustomerBtn.Click += (s, e) => ResetCustomerForm();
            customerInputGroup.Controls.Add(newCustomerBtn);

            var deleteCustomerBtn = CreateActionButton("Delete Selected Customer", new Point(466, 112), new Size(185, 38), Color.FromArgb(185, 28, 28));
            deleteCustomerBtn.Click += OnDeleteSelectedCustomerClicked;
            customerInputGroup.Controls.Add(deleteCustomerBtn);

            AddFieldLabel(customerInputGroup, "Search Customers:", 665, 120);
            _custSearchBox = new TextBox { Location = new Point(790, 116), Width = 320 };
            // Every keystroke in the search box refreshes the customer grid straight away.
            _custSearchBox.TextChanged += (s, e) => RefreshCustomersGrid();
            customerInputGroup.Controls.Add(_custSearchBox);

            GroupBox customersListGroup = new GroupBox { Text = "Customer Directory & Real-Time Pending Balances (Right-Click or Double-Click Row to Edit or Delete)", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold), Padding = new Padding(10) };
            // The starting location and size passed here are overridden by the Fill docking on the
            // next line.
            _customersGrid = CreateStandardGrid(new Point(10, 24), new Size(1280, 480));
            _customersGrid.Dock = DockStyle.Fill;
            // The hidden Id column is the key that the double-click, edit, delete and jump actions
            // all read to look up the customer.
            _customersGrid.Columns.Add("Id", "Id"); _customersGrid.Columns["Id"]!.Visible = false;
            _customersGrid.Columns.Add("Name", "Company / Customer Name");
            _customersGrid.Columns.Add("Contact", "Contact Person");
            _customersGrid.Columns.Add("Phone", "Phone");
            _customersGrid.Columns.Add("Email", "Email");
            _customersGrid.Columns.Add("Terms", "Terms");
            _customersGrid.Columns.Add("TaxExempt", "Tax Exempt");
            _customersGrid.Columns.Add("OpenBalance", "Pending Balance Due");
            _customersGrid.Columns.Add("CreditLimit", "Credit Limit");

            _customersGrid.CellDoubleClick += OnCustomerGridRowDoubleClicked;

            ContextMenuStrip customerContextMenu = new ContextMenuStrip();
            // Reuses the double-click handler by building event arguments for column 0 of the
            // current row. Without a current row it does nothing.
            customerContextMenu.Items.Add("Edit Selected Customer", null, (s, e) => { if (_customersGrid.CurrentRow != null) OnCustomerGridRowDoubleClicked(_customersGrid, new DataGridViewCellEventArgs(0, _customersGrid.CurrentRow.Index)); });
            // Opens the receipts tab in invoice-payment mode and selects this customer. The combo
            // is searched for a ComboItem with the same Id; if none matches, the selection is left
            // unchanged.
            customerContextMenu.Items.Add("View Open Invoices in Receipts Tab", null, (s, e) =>
            {
                if (_customersGrid.CurrentRow == null) return;
                string? cId = _customersGrid.CurrentRow.Cells["Id"].Value?.ToString();
                _mainTabs.SelectedIndex = 1; // Switch to Receipts Tab
                // The radio is checked after the tab switch and before the customer is picked, so
                // the customer is selected with invoice-payment mode already on.
                _recModeInvoicePaymentRadio.Checked = true;
                for (int i = 0; i < _recCustomerCombo.Items.Count; i++)
                {
                    if (_recCustomerCombo.Items[i] is ComboItem item && item.Id == cId)
                    {
                        _recCustomerCombo.SelectedIndex = i;
                        break;
                    }
                }
            });
            customerContextMenu.Items.Add(new ToolStripSeparator());
            customerContextMenu.Items.Add("Delete Selected Customer", null, OnDeleteSelectedCustomerClicked);
            AttachRightClickContextMenu(_customersGrid, customerContextMenu);

            customersListGroup.Controls.Add(_customersGrid);
            tab.Controls.Add(customersListGroup);
            tab.Controls.Add(customerInputGroup);
            // WinForms docks controls from the back of the z-order forward. BringToFront moves the
            // Fill group to the front, so it is docked last and takes only the space left under
            // the Top input group.
            customersListGroup.BringToFront();

            return tab;
        }

        /// <summary>
        /// Validates the name, copies every input into a new or existing Customer, upserts it, and
        /// then resets the form and refreshes all views.
        /// </summary>
        private void OnSaveCustomerClicked(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_custNameText.Text))
            {
                MessageBox.Show("Customer Name is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A new Customer is built when nothing is being edited, and also when the record being
            // edited can no longer be found. In that second case the save adds a new record
            // instead of updating one.
            Customer customer = _editingCustomerId == null ? new Customer() : (_db.GetCustomerById(_editingCustomerId) ?? new Customer());
            // An existing code is kept as is. A blank code gets one generated from the current
            // count, e.g. 4 customers gives "CUST-105", moved on past any code already taken.
            int codeNumber = _db.CustomerCount + 101;
            while (_db.GetAllCustomers().Any(c => c.Code == "CUST-" + codeNumber)) codeNumber++;
            customer.Code = string.IsNullOrWhiteSpace(_custCodeText.Text) ? "CUST-" + codeNumber : _custCodeText.Text.Trim();
            customer.Name = _custNameText.Text.Trim();
            customer.ContactPerson = _custContactText.Text.Trim();
            customer.Phone = _custPhoneText.Text.Trim();
            customer.Email = _custEmailText.Text.Trim();
            customer.BillingAddress = _custBillingText.Text.Trim();
            customer.ShippingAddress = _custShippingText.Text.Trim();
            // The control has no decimal places and a maximum of 365, so the cast to int loses
            // nothing.
            customer.PaymentTermsDays = (int)_custTermsNum.Value;
            customer.CreditLimit = _custCreditLimitNum.Value;
            customer.TaxExempt = _custTaxExemptCheck.Checked;

            _db.UpsertCustomer(customer);
            // Resetting after the upsert clears _editingCustomerId, so the next save creates a new
            // customer unless a row is loaded again first.
            ResetCustomerForm();
            RefreshAllViews();
        }

        /// <summary>
        /// Clears all customer inputs and the editing id, and restores the same defaults the
        /// controls started with: 30 net days and a credit limit of 15000.
        /// </summary>
        private void ResetCustomerForm()
        {
            _editingCustomerId = null;
            _custCodeText.Clear();
            _custNameText.Clear();
            _custContactText.Clear();
            _custPhoneText.Clear();
            _custEmailText.Clear();
            _custBillingText.Clear();
            _custShippingText.Clear();
            _custTermsNum.Value = 30;
            _custCreditLimitNum.Value = 15000;
            _custTaxExemptCheck.Checked = false;
        }

        /// <summary>
        /// Loads the double-clicked customer into the form. It follows the same rules as the
        /// inventory handler: header rows and unknown Ids are ignored.
        /// </summary>
        private void OnCustomerGridRowDoubleClicked(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            string? id = _customersGrid.Rows[e.RowIndex].Cells["Id"].Value?.ToString();
            Customer? c = _db.GetCustomerById(id);
            if (c == null) return;

            _editingCustomerId = c.Id;
            // Putting the stored code into the hidden box means a later save keeps this code
            // instead of generating a new one.
            _custCodeText.Text = c.Code;
            _custNameText.Text = c.Name;
            _custContactText.Text = c.ContactPerson;
            _custPhoneText.Text = c.Phone;
            _custEmailText.Text = c.Email;
            _custBillingText.Text = c.BillingAddress;
            _custShippingText.Text = c.ShippingAddress;
            // Stored values outside the control ranges (0 to 365 days, 0 to 10,000,000 limit) go
            // through SetNumericValueSafe, not a direct Value assignment.
            SetNumericValueSafe(_custTermsNum, c.PaymentTermsDays);
            SetNumericValueSafe(_custCreditLimitNum, c.CreditLimit);
            _custTaxExemptCheck.Checked = c.TaxExempt;
        }

        /// <summary>
        /// Deletes the customer on the current grid row after confirmation. This is shared by the
        /// Delete button and the context menu.
        /// </summary>
        private void OnDeleteSelectedCustomerClicked(object? sender, EventArgs e)
        {
            if (_customersGrid.CurrentRow == null)
            {
                MessageBox.Show("Please select a customer in the table first.", "Select Customer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string? id = _customersGrid.CurrentRow.Cells["Id"].Value?.ToString();
            Customer? c = _db.GetCustomerById(id);
            if (c == null) return;

            DialogResult confirm = MessageBox.Show($"Are you sure you want to delete customer '{c.Name}' ({c.Code})?", "Confirm Delete Customer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes) return;

            // When DeleteCustomer returns false, nothing is reset or refreshed; only its error
            // text is shown.
            if (_db.DeleteCustomer(id, out string error))
            {
                if (_editingCustomerId == id) ResetCustomerForm();
                RefreshAllViews();
            }
            else
            {
                MessageBox.Show(error, "Delete Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the receivables tab: a toolbar with two filters, a banner and a print button,
        /// above a split container. The top pane holds per-customer aging totals and the bottom
        /// pane holds the open invoice rows. Both filter combos re-run RefreshPendingPaymentsReport
        /// when changed.
        /// </summary>
        private TabPage BuildPendingPaymentsReportTab()
        {
            TabPage accountsReceivableTab = new TabPage("Accounts Receivable") { BackColor = Color.White, Padding = new Padding(10), AutoScroll = true };

            // Report Toolbar Panel
            Panel reportToolbar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(10) };
            AddFieldLabel(reportToolbar, "Customer:", 12, 16);
            // DropDownList lets the user pick only items already in the list, so the selected item
            // is always one of the combo's own entries.
            _arCustomerFilterCombo = new ComboBox { Location = new Point(85, 12), Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            _arCustomerFilterCombo.SelectedIndexChanged += (s, e) => RefreshPendingPaymentsReport();
            reportToolbar.Controls.Add(_arCustomerFilterCombo);

            AddFieldLabel(reportToolbar, "Aging Bucket:", 318, 16);
            _arBucketFilterCombo = new ComboBox { Location = new Point(410, 12), Width = 145, DropDownStyle = ComboBoxStyle.DropDownList };
            // These texts are compared, ignoring case, with Invoice.AgingBucket in
            // GetFilteredOpenInvoices. Renaming one changes which invoices it matches. Index 0
            // means no bucket filter.
            _arBucketFilterCombo.Items.AddRange(["All Open Balances", "Current", "1 - 30 Days", "31 - 60 Days", "61 - 90 Days", "90+ Days"]);
            // The selection is set before the handler is attached, so this initial choice does not
            // trigger a report refresh while the tab is being built.
            _arBucketFilterCombo.SelectedIndex = 0;
            _arBucketFilterCombo.SelectedIndexChanged += (s, e) => RefreshPendingPaymentsReport();
            reportToolbar.Controls.Add(_arBucketFilterCombo);

            _arReportBannerLabel = new Label
            {
                Location = new Point(568, 8),
                Size = new Size(515, 38),
                BackColor = Color.FromArgb(255, 251, 235),
                ForeColor = Color.FromArgb(146, 64, 14),
                Padding = new Padding(10, 0, 4, 0),
                Font = new Font("Segoe UI Semibold", 8.75f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Paints over the label's normal drawing: a 5-pixel amber bar down the left edge and a
            // 1-pixel border. The border is Width-1 by Height-1 because DrawRectangle covers one
            // pixel beyond its size. The label's left padding of 10 keeps the text clear of the
            // bar.
            _arReportBannerLabel.Paint += (s, e) =>
            {
                using SolidBrush amberBar = new SolidBrush(Color.FromArgb(217, 119, 6));
                using Pen borderPen = new Pen(Color.FromArgb(253, 230, 138), 1f);
                e.Graphics.FillRectangle(amberBar, 0, 0, 5, _arReportBannerLabel.Height);
                e.Graphics.DrawRectangle(borderPen, 0, 0, _arReportBannerLabel.Width - 1, _arReportBannerLabel.Height - 1);
            };
            reportToolbar.Controls.Add(_arReportBannerLabel);

            var printPendingBtn = CreateActionButton("Print / PDF Report...", new Point(1095, 9), new Size(195, 36), Color.FromArgb(30, 58, 138));
            // Printing goes through GetFilteredOpenInvoices, so the printout uses the same
            // customer and bucket filters currently chosen on the toolbar.
            printPendingBtn.Click += (s, e) => PrintableDocumentGenerator.PrintPendingPaymentsReportNative(GetFilteredOpenInvoices(), _db.Settings);
            reportToolbar.Controls.Add(printPendingBtn);

            // Grid Split Container
            SplitContainer gridSplitter = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 260 };

            GroupBox customerSummaryGroup = new GroupBox { Text = "Customer Pending Payment Summary by Aging Bucket (Right-Click Any Customer Row for Quick Actions)", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold), Padding = new Padding(10) };
            _arCustomerSummaryGrid = CreateStandardGrid(new Point(10, 24), new Size(1280, 210));
            _arCustomerSummaryGrid.Dock = DockStyle.Fill;
            // Hidden key column. The receive-payment menu action reads it to find the customer in
            // the receipts combo.
            _arCustomerSummaryGrid.Columns.Add("CustomerId", "CustomerId"); _arCustomerSummaryGrid.Columns["CustomerId"]!.Visible = false;
            _arCustomerSummaryGrid.Columns.Add("Customer", "Customer Name");
            _arCustomerSummaryGrid.Columns.Add("Phone", "Phone / Contact");
            _arCustomerSummaryGrid.Columns.Add("Current", "Current (Not Due)");
            _arCustomerSummaryGrid.Columns.Add("D1_30", "1 - 30 Days Past Due");
            _arCustomerSummaryGrid.Columns.Add("D31_60", "31 - 60 Days Past Due");
            _arCustomerSummaryGrid.Columns.Add("D61_90", "61 - 90 Days Past Due");
            _arCustomerSummaryGrid.Columns.Add("D90Plus", "90+ Days Past Due");
            _arCustomerSummaryGrid.Columns.Add("TotalPending", "Total Pending Balance");

            // Customer Summary Context Menu
            ContextMenuStrip customerMenu = new ContextMenuStrip();
            // Uses the same jump as the customer tab: switch to tab 1, turn on invoice-payment
            // mode, then select the first combo entry whose Id matches.
            customerMenu.Items.Add("Receive Payment for Selected Customer", null, (s, e) =>
            {
                if (_arCustomerSummaryGrid.CurrentRow == null) return;
                string? custId = _arCustomerSummaryGrid.CurrentRow.Cells["CustomerId"].Value?.ToString();
                _mainTabs.SelectedIndex = 1; // Go to Receipts
                _recModeInvoicePaymentRadio.Checked = true;
                for (int i = 0; i < _recCustomerCombo.Items.Count; i++)
                {
                    if (_recCustomerCombo.Items[i] is ComboItem item && item.Id == custId)
                    {
                        _recCustomerCombo.SelectedIndex = i;
                        break;
                    }
                }
            });
            customerMenu.Items.Add("Print Pending Payments & A/R Report...", null, (s, e) => PrintableDocumentGenerator.PrintPendingPaymentsReportNative(GetFilteredOpenInvoices(), _db.Settings));
            AttachRightClickContextMenu(_arCustomerSummaryGrid, customerMenu);

            customerSummaryGroup.Controls.Add(_arCustomerSummaryGrid);
            gridSplitter.Panel1.Controls.Add(customerSummaryGroup);

            GroupBox openInvoicesListGroup = new GroupBox { Text = "Detailed Open & Partially Paid Invoices (Right-Click Any Row to Complete, Print, or Delete Invoice)", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold), Padding = new Padding(10) };
            _arOpenInvoicesDetailGrid = CreateStandardGrid(new Point(10, 24), new Size(1280, 320));
            _arOpenInvoicesDetailGrid.Dock = DockStyle.Fill;
            _arOpenInvoicesDetailGrid.Columns.Add("InvoiceId", "InvoiceId"); _arOpenInvoicesDetailGrid.Columns["InvoiceId"]!.Visible = false;
            _arOpenInvoicesDetailGrid.Columns.Add("CustomerId", "CustomerId"); _arOpenInvoicesDetailGrid.Columns["CustomerId"]!.Visible = false;
            _arOpenInvoicesDetailGrid.Columns.Add("InvoiceNum", "Invoice #");
            _arOpenInvoicesDetailGrid.Columns.Add("Customer", "Customer Name");
            _arOpenInvoicesDetailGrid.Columns.Add("InvDate", "Invoice Date");
            _arOpenInvoicesDetailGrid.Columns.Add("DueDate", "Due Date");
            _arOpenInvoicesDetailGrid.Columns.Add("DaysOverdue", "Days Past Due");
            _arOpenInvoicesDetailGrid.Columns.Add("Bucket", "Aging Bucket");
            _arOpenInvoicesDetailGrid.Columns.Add("OriginalTotal", "Invoice Total");
            _arOpenInvoicesDetailGrid.Columns.Add("Paid", "Amount Paid");
            _arOpenInvoicesDetailGrid.Columns.Add("Pending", "Pending Balance Due");

            // Double-clicking an invoice row jumps to that invoice's customer through the hidden
            // CustomerId column. Header rows (RowIndex -1) are ignored.
            _arOpenInvoicesDetailGrid.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                string? custId = _arOpenInvoicesDetailGrid.Rows[e.RowIndex].Cells["CustomerId"].Value?.ToString();
                _mainTabs.SelectedIndex = 1; // Go to Receipts
                _recModeInvoicePaymentRadio.Checked = true;
                for (int i = 0; i < _recCustomerCombo.Items.Count; i++)
                {
                    if (_recCustomerCombo.Items[i] is ComboItem item && item.Id == custId)
                    {
                        _recCustomerCombo.SelectedIndex = i;
                        break;
                    }
                }
            };

            // Detailed Invoices Context Menu
            ContextMenuStrip invoiceMenu = new ContextMenuStrip();
            // The Id can be null if the cell is empty. It is passed to
            // CompleteInvoiceWithConfirmationDialog as it is.
            invoiceMenu.Items.Add("Complete Invoice (Pay Full Balance & Confirm Print)...", null, (s, e) =>
            {
                if (_arOpenInvoicesDetailGrid.CurrentRow == null) return;
                string? iId = _arOpenInvoicesDetailGrid.CurrentRow.Cells["InvoiceId"].Value?.ToString();
                CompleteInvoiceWithConfirmationDialog(iId);
            });
            invoiceMenu.Items.Add("Go to Customer in Receipts Tab", null, (s, e) =>
            {
                if (_arOpenInvoicesDetailGrid.CurrentRow == null) return;
                // This action passes the row index instead of an Id, leaving it to
                // JumpToReceiptsFromArDetailRow to read the row.
                JumpToReceiptsFromArDetailRow(_arOpenInvoicesDetailGrid.CurrentRow.Index);
            });
            invoiceMenu.Items.Add("Print Selected Invoice...", null, (s, e) =>
            {
                if (_arOpenInvoicesDetailGrid.CurrentRow == null) return;
                string? iId = _arOpenInvoicesDetailGrid.CurrentRow.Cells["InvoiceId"].Value?.ToString();
                Invoice? inv = _db.GetInvoiceById(iId);
                // Prints only if the invoice is found. The customer lookup result, which may be
                // null, is passed through unchecked.
                if (inv != null) PrintableDocumentGenerator.PrintInvoiceNative(inv, _db.GetCustomerById(inv.CustomerId), _db.Settings);
            });
            invoiceMenu.Items.Add(new ToolStripSeparator());
            invoiceMenu.Items.Add("Delete Selected Invoice", null, (s, e) =>
            {
                if (_arOpenInvoicesDetailGrid.CurrentRow == null) return;
                string? iId = _arOpenInvoicesDetailGrid.CurrentRow.Cells["InvoiceId"].Value?.ToString();
                DeleteInvoiceByIdWithConfirmation(iId);
            });
            AttachRightClickContextMenu(_arOpenInvoicesDetailGrid, invoiceMenu);

            openInvoicesListGroup.Controls.Add(_arOpenInvoicesDetailGrid);
            gridSplitter.Panel2.Controls.Add(openInvoicesListGroup);

            accountsReceivableTab.Controls.Add(gridSplitter);
            accountsReceivableTab.Controls.Add(reportToolbar);
            // Same docking rule as the customer tab: bringing the Fill splitter to the front docks
            // it after the Top toolbar, so the two do not overlap.
            gridSplitter.BringToFront();

            return accountsReceivableTab;
        }

        /// <summary>
        /// Returns open invoices narrowed by the toolbar filters. The customer filter is applied by
        /// _db.GetOpenInvoices, and the bucket filter is applied here in memory.
        /// </summary>
        private List<Invoice> GetFilteredOpenInvoices()
        {
            string? custId = null;
            // The customer filter stays null, meaning every customer, when nothing is selected,
            // when the selection is not a ComboItem, or when its Id is empty.
            if (_arCustomerFilterCombo.SelectedItem is ComboItem item && !string.IsNullOrEmpty(item.Id)) custId = item.Id;

            List<Invoice> invoices = _db.GetOpenInvoices(custId);
            // Index 0 ("All Open Balances") and no selection both skip bucket filtering. For
            // example, index 2 keeps only invoices whose AgingBucket equals "1 - 30 Days",
            // ignoring case, so "1 - 30 days" also matches.
            if (_arBucketFilterCombo.SelectedIndex > 0 && _arBucketFilterCombo.SelectedItem != null)
            {
                // The bucket items are plain strings, so ToString returns the text exactly as
                // listed.
                string bucket = _arBucketFilterCombo.SelectedItem.ToString()!;
                invoices = invoices.Where(i => i.AgingBucket.Equals(bucket, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return invoices;
        }
    }
}
