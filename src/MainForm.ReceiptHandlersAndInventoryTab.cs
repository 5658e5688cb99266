/*
 * Runs the receipt tab's invoice-payment and point-of-sale flows, and builds the inventory tab
 * with its item form. Open invoices for the chosen customer fill a grid. Amounts in its PayNow
 * column, typed by hand or spread by auto-allocation, become the allocations of an invoice-payment
 * receipt. POS lines gathered in _currentPosLines become a direct cash sale receipt. Both save
 * paths use a three-way confirmation dialog where Cancel stops and Yes also prints after a
 * successful save. The inventory form writes into a new or existing item, depending on
 * _editingItemId, and ResetInventoryForm returns it to its defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace QuickLedger
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the open-invoice grid for the customer in _recCustomerCombo. Rows are cleared
        /// first, so with no customer selected the grid is left empty. Values are added in the
        /// grid's column order. The balance appears twice: once as currency for display, and last
        /// as plain 0.00 text that can be parsed back as a number.
        /// </summary>
        private void RefreshReceiptOpenInvoicesForCustomer()
        {
            _recOpenInvoicesGrid.Rows.Clear();
            if (_recCustomerCombo.SelectedItem is not ComboItem custItem)
            {
                return;
            }

            var openInvs = _db.GetOpenInvoices(custItem.Id);
            foreach (var inv in openInvs)
            {
                _recOpenInvoicesGrid.Rows.Add(
                    inv.Id, inv.InvoiceNumber, inv.InvoiceDate.ToString("yyyy-MM-dd"), inv.DueDate.ToString("yyyy-MM-dd"), inv.AgingBucket, inv.TotalAmount.ToString("C2"), inv.BalanceDue.ToString("C2"),
                    inv.BalanceDue.ToString("0.00")
                );
            }
        }

        /// <summary>
        /// Spreads the lump sum over the rows from top to bottom, and each row takes the smaller of
        /// what remains and its balance. Example: with a lump sum of 150 and balances of 100 and
        /// 80, the first row gets 100.00, the second 50.00, and any later rows 0.00. Balances are
        /// reread from the database rather than taken from the grid. A row whose invoice is not
        /// found keeps its current value and uses none of the sum.
        /// </summary>
        private void OnAutoAllocatePaymentClicked(object? sender, EventArgs e)
        {
            decimal lumpSum = _recLumpSumNum.Value;
            foreach (DataGridViewRow row in _recOpenInvoicesGrid.Rows)
            {
                var invId = row.Cells["InvoiceId"].Value?.ToString();
                var inv = _db.GetInvoiceById(invId);
                if (inv != null)
                {
                    var allocation = Math.Min(lumpSum, inv.BalanceDue);
                    row.Cells["PayNow"].Value = allocation.ToString("0.00");
                    lumpSum = Math.Max(0, lumpSum - allocation);
                }
            }
        }

        /// <summary>
        /// Passes the selected row's invoice id to CompleteInvoiceWithConfirmationDialog, which
        /// asks for confirmation and does the work. The id is null if the cell is empty.
        /// </summary>
        private void OnCompleteSelectedCustomerOpenInvoiceClicked(object? sender, EventArgs e)
        {
            if (_recOpenInvoicesGrid.CurrentRow == null)
            {
                MessageBox.Show("Please select an open invoice row first.", "Select Open Invoice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var invId = _recOpenInvoicesGrid.CurrentRow.Cells["InvoiceId"].Value?.ToString();
            CompleteInvoiceWithConfirmationDialog(invId);
        }

        private void OnPrintSelectedCustomerOpenInvoiceClicked(object? sender, EventArgs e)
        {
            if (_recOpenInvoicesGrid.CurrentRow == null)
            {
                MessageBox.Show("Please select an open invoice row first.", "Select Open Invoice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var invId = _recOpenInvoicesGrid.CurrentRow.Cells["InvoiceId"].Value?.ToString();
            // The invoice is reloaded by id, and its CustomerId is used to fetch the customer for
            // printing. If the invoice is no longer found, nothing is printed and no message is
            // shown.
            var inv = _db.GetInvoiceById(invId);
            if (inv == null)
            {
                return;
            }

            var cust = _db.GetCustomerById(inv.CustomerId);
            PrintableDocumentGenerator.PrintInvoiceNative(inv, cust, _db.Settings);
        }

        private void OnDeleteSelectedCustomerOpenInvoiceClicked(object? sender, EventArgs e)
        {
            if (_recOpenInvoicesGrid.CurrentRow == null)
            {
                MessageBox.Show("Please select an open invoice row first.", "Select Open Invoice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Deletion and its confirmation are handled by DeleteInvoiceByIdWithConfirmation.
            var invId = _recOpenInvoicesGrid.CurrentRow.Cells["InvoiceId"].Value?.ToString();
            DeleteInvoiceByIdWithConfirmation(invId);
        }

        private void OnPrintSelectedReceiptClicked(object? sender, EventArgs e)
        {
            if (_allReceiptsGrid.CurrentRow == null)
            {
                MessageBox.Show("Please select a receipt in the Receipts History table first.", "Select Receipt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var receiptId = _allReceiptsGrid.CurrentRow.Cells["Id"].Value?.ToString();
            // Receipts are found by loading the full list with a null argument and matching on Id.
            // If there is no match, nothing is printed.
            var rec = _db.GetAllReceipts(null).FirstOrDefault(r => r.Id == receiptId);
            if (rec != null)
            {
                PrintableDocumentGenerator.PrintReceiptNative(rec, _db.Settings);
            }
        }

        /// <summary>
        /// Deletes the selected receipt after a Yes/No warning that shows its number, customer and
        /// total. The store reports failure through the return value and an error text. On success
        /// every view is reloaded, and on failure the error is shown and the grids stay as they
        /// are.
        /// </summary>
        private void OnDeleteSelectedReceiptClicked(object? sender, EventArgs e)
        {
            if (_allReceiptsGrid.CurrentRow == null)
            {
                MessageBox.Show("Please select a receipt in the Receipts History table first.", "Select Receipt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var receiptId = _allReceiptsGrid.CurrentRow.Cells["Id"].Value?.ToString();
            var rec = _db.GetAllReceipts(null).FirstOrDefault(r => r.Id == receiptId);
            if (rec == null)
            {
                return;
            }

            var confirm = MessageBox.Show($"Are you sure you want to delete Receipt {rec.ReceiptNumber} ({rec.CustomerName}, Total: {rec.TotalAmount:C2})?\r\n\r\nApplied invoice balances or POS stock deductions will be reversed.", "Confirm Delete Receipt", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            if (_db.DeleteReceipt(receiptId, out var err))
            {
                RefreshAllViews();
            }
            else
            {
                MessageBox.Show(err, "Delete Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds an invoice-payment receipt from the PayNow cells of the open-invoice grid. Rows
        /// whose amount is zero, negative or unparseable add nothing. The receipt total is the sum
        /// of the capped allocations, not of the typed amounts.
        /// </summary>
        private void OnSaveInvoicePaymentReceiptClicked(object? sender, EventArgs e)
        {
            if (_recCustomerCombo.SelectedItem is not ComboItem custItem)
            {
                MessageBox.Show("Please select a customer.", "Customer Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var customer = _db.GetCustomerById(custItem.Id);
            var allocations = new List<InvoicePaymentAllocation>();

            foreach (DataGridViewRow row in _recOpenInvoicesGrid.Rows)
            {
                var invId = row.Cells["InvoiceId"].Value?.ToString();
                var invNum = row.Cells["InvoiceNum"].Value?.ToString();
                var payStr = row.Cells["PayNow"].Value?.ToString() ?? "0";

                // Tries the current culture first, which formatted the cell, then invariant
                // parsing. A cell that neither accepts is skipped rather than reported.
                if (decimal.TryParse(payStr, NumberStyles.Any, CultureInfo.CurrentCulture, out var payVal) ||
                    decimal.TryParse(payStr, NumberStyles.Any, CultureInfo.InvariantCulture, out payVal))
                {
                    if (payVal > 0)
                    {
                        var invDoc = _db.GetInvoiceById(invId);
                        // Each amount is capped at the invoice's current database balance. For
                        // example, a balance of 80 with 100 typed gives 80 applied. If the invoice
                        // is not found, the typed amount is used as it is.
                        var allocAmt = invDoc != null ? Math.Min(invDoc.BalanceDue, payVal) : payVal;
                        if (allocAmt > 0)
                        {
                            allocations.Add(new InvoicePaymentAllocation
                            {
                                InvoiceId = invId,
                                InvoiceNumber = invNum,
                                AppliedAmount = allocAmt
                            });
                        }
                    }
                }
            }

            // Reached when no row produced a positive allocation, including when the grid has no
            // rows.
            if (allocations.Count == 0)
            {
                MessageBox.Show("Please enter a positive payment amount on at least one open invoice.", "Allocation Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var totalPayment = allocations.Sum(a => a.AppliedAmount);
            var dialogRes = PrintableDocumentGenerator.ShowCompleteAndPrintConfirmationDialog(
                this,
                "Complete Payment & Confirm Print",
                $"Record payment of {totalPayment:C2} across {allocations.Count} invoice(s) for {(customer != null ? customer.Name : custItem.Text)}?");

            // Cancel aborts without saving. A Yes result also prints after the save. Any other
            // result saves without printing.
            if (dialogRes == DialogResult.Cancel)
            {
                return;
            }

            // The name falls back to the combo text when the customer lookup returns null. The
            // method defaults to Check when none is selected. ReceiptDate uses the local clock.
            var rec = new Receipt
            {
                Type = ReceiptType.InvoicePayment,
                CustomerId = custItem.Id,
                CustomerName = customer != null ? customer.Name : custItem.Text,
                ReceiptDate = DateTime.Now,
                PaymentMethod = _recMethodCombo.SelectedItem?.ToString() ?? "Check",
                ReferenceNumber = _recRefText.Text.Trim(),
                Notes = _recNotesText.Text.Trim(),
                Allocations = allocations
            };

            // Success is judged only by the error text, which must be null or empty. Its return
            // value is not used. On failure the inputs are kept as entered, so the user can
            // correct them and retry.
            _db.RecordInvoicePaymentReceipt(rec, out var err);
            if (!string.IsNullOrEmpty(err))
            {
                MessageBox.Show(err, "Payment Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Reference and notes are cleared only after a successful save. RefreshAllViews then
            // reloads the grids, including the open invoices with their new balances.
            _recRefText.Clear();
            _recNotesText.Clear();
            RefreshAllViews();

            if (dialogRes == DialogResult.Yes)
            {
                // Printing happens only after the save succeeds, so a failed payment never
                // produces a printed receipt.
                PrintableDocumentGenerator.PrintReceiptNative(rec, _db.Settings);
            }
        }

        /// <summary>
        /// Live search for the POS item combo, run as the user types. The suppression flag stops
        /// reentry. Clearing the items and writing Text back would otherwise raise the combo's own
        /// text events and run this handler again from inside itself.
        /// </summary>
        private void OnPosInventorySearchTextUpdate(object? sender, EventArgs e)
        {
            if (_suppressPosSearchTextChanged)
            {
                return;
            }

            // The typed text and caret position are saved first, because clearing and refilling
            // Items can change the combo's Text and selection.
            var typed = _posSearchableItemCombo.Text;
            var selStart = _posSearchableItemCombo.SelectionStart;
            
            // Searches indexed database for 40 live matches on each keystroke
            var results = _db.SearchInventoryIndexed(typed, 40, true);
            
            _suppressPosSearchTextChanged = true;
            _posSearchableItemCombo.BeginUpdate();
            _posSearchableItemCombo.Items.Clear();
            foreach (var item in results)
            {
                _posSearchableItemCombo.Items.Add(new ComboItem(item.Id, item.DisplaySearchText));
            }
            _posSearchableItemCombo.EndUpdate();

            // The dropdown opens only when there are matches, and closes when a keystroke leaves
            // none.
            _posSearchableItemCombo.DroppedDown = results.Count > 0;
            Cursor.Current = Cursors.Default;
            
            // Restores what the user typed and where the caret was. The caret is clamped to the
            // text length, and the selection length is set to zero so no text is left highlighted.
            _posSearchableItemCombo.Text = typed;
            _posSearchableItemCombo.SelectionStart = Math.Min(selStart, _posSearchableItemCombo.Text.Length);
            _posSearchableItemCombo.SelectionLength = 0;
            _suppressPosSearchTextChanged = false;
        }

        /// <summary>
        /// When an item is chosen, the unit combo is refilled with the units compatible with its
        /// base unit and preset to that base unit. The price box is set to the item's unit price.
        /// Nothing changes if the item is no longer in the database.
        /// </summary>
        private void OnPosInventoryItemSelected(object? sender, EventArgs e)
        {
            if (_posSearchableItemCombo.SelectedItem is ComboItem ci)
            {
                var item = _db.GetInventoryItemById(ci.Id);
                if (item != null)
                {
                    _posUomCombo.Items.Clear();
                    var units = UnitOfMeasureEngine.GetCompatibleUnits(item.BaseUom);
                    foreach (var u in units)
                    {
                        _posUomCombo.Items.Add(u);
                    }
                    _posUomCombo.SelectedItem = item.BaseUom;
                    SetNumericValueSafe(_posPriceNum, item.UnitPrice);
                }
            }
        }

        private void OnAddPosLineClicked(object? sender, EventArgs e)
        {
            // If nothing was picked from the list, the first indexed match for the typed text is
            // picked, which fills its unit and price. No match means nothing is added and no
            // message is shown.
            if (_posSearchableItemCombo.SelectedItem is not ComboItem ci)
            {
                var matches = _db.SearchInventoryIndexed(_posSearchableItemCombo.Text, 1, true);
                if (matches.Count == 0)
                {
                    return;
                }

                ci = new ComboItem(matches[0].Id, matches[0].DisplaySearchText);
                // The match is added to the list and selected, so the combo shows what was
                // actually added.
                _posSearchableItemCombo.SelectedIndex = _posSearchableItemCombo.Items.Add(ci);
            }

            var item = _db.GetInventoryItemById(ci.Id);
            if (item == null)
            {
                return;
            }

            // The line uses the chosen unit, or the item's base unit if none is selected.
            var uomUsed = _posUomCombo.SelectedItem != null ? _posUomCombo.SelectedItem.ToString() : item.BaseUom;
            var qtyUsed = _posQtyNum.Value;
            // Both the entered quantity in the chosen unit and its base-unit equivalent are stored
            // on the line, and the grid shows both.
            var convertedBaseQty = UnitOfMeasureEngine.ConvertQuantity(qtyUsed, uomUsed, item.BaseUom);

            // UnitPrice comes from the price box rather than the item, so a price edited after
            // selection is kept for this line only.
            _currentPosLines.Add(new DocumentLineItem
            {
                ItemId = item.Id,
                Sku = item.Sku,
                ItemName = item.Name,
                Description = item.Description,
                SelectedUom = uomUsed,
                BaseUom = item.BaseUom,
                Quantity = qtyUsed,
                BaseUomQuantity = convertedBaseQty,
                UnitPrice = _posPriceNum.Value,
                IsTaxable = item.IsTaxable
            });

            RefreshPosLinesGrid();
        }

        /// <summary>
        /// Redraws the POS lines grid and the totals label from _currentPosLines. Quantity is shown
        /// to 3 decimals, base quantity to 4 decimals with its unit, unit price to 4 decimals of
        /// currency, and line total to 2.
        /// </summary>
        private void RefreshPosLinesGrid()
        {
            _posLinesGrid.Rows.Clear();
            foreach (var line in _currentPosLines)
            {
                _posLinesGrid.Rows.Add(
                    line.Sku,
                    line.ItemName,
                    line.Quantity.ToString("N3"),
                    line.SelectedUom,
                    $"{line.BaseUomQuantity:N4} {line.BaseUom}",
                    line.UnitPrice.ToString("C4"),
                    line.LineTotal.ToString("C2")
                );
            }

            decimal subtotal = _currentPosLines.Sum(l => l.LineTotal);
            // As on Complete, a tax-exempt customer gets no tax, and walk-in pays it. Tax is
            // rounded once on the summed taxable lines, not per line. Example: 59.99 taxable at
            // 8.25% is 4.949175, shown as 4.95. Math.Round defaults to round-half-to-even.
            var customer = _db.GetCustomerById((_recCustomerCombo.SelectedItem as ComboItem)?.Id ?? "");
            decimal tax = _db.Settings.EnableTax && (customer == null || !customer.TaxExempt) ? Math.Round(_currentPosLines.Where(l => l.IsTaxable).Sum(l => l.LineTotal) * (_db.Settings.DefaultTaxRatePercent / 100m), 2) : 0m;
            decimal total = subtotal + tax;
            _posTotalLabel.Text = $"POS Subtotal: {subtotal:C2}  |  {_db.Settings.TaxLabel}: {tax:C2}  |  TOTAL IMMEDIATE SALE: {total:C2}";
        }

        /// <summary>
        /// Records the POS lines as a direct cash sale. Subtotal, tax and total are recomputed with
        /// the same formula the totals label uses, so the confirmation and the saved receipt match
        /// what was displayed.
        /// </summary>
        private void OnSaveDirectPosReceiptClicked(object? sender, EventArgs e)
        {
            if (_currentPosLines.Count == 0)
            {
                MessageBox.Show("Please add at least one item to the POS Cash Sale.", "POS Items Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var custItem = _recCustomerCombo.SelectedItem as ComboItem;
            // With no customer selected the receipt gets an empty customer id and the walk-in
            // name.
            var custId = custItem != null ? custItem.Id : "";
            var customer = _db.GetCustomerById(custId);

            var sub = _currentPosLines.Sum(l => l.LineTotal);
            var applyTax = _db.Settings.EnableTax && (customer == null || !customer.TaxExempt);
            var tax = applyTax ? Math.Round(_currentPosLines.Where(l => l.IsTaxable).Sum(l => l.LineTotal) * (_db.Settings.DefaultTaxRatePercent / 100m), 2) : 0m;
            var total = sub + tax;

            var dialogRes = PrintableDocumentGenerator.ShowCompleteAndPrintConfirmationDialog(
                this,
                "Complete POS Cash Sale & Confirm Print",
                $"Complete POS Cash Sale for {(customer != null ? customer.Name : "Walk-In Cash Customer")} ({_currentPosLines.Count} item line(s), Total: {total:C2})?");

            if (dialogRes == DialogResult.Cancel)
            {
                return;
            }

            // ToList gives the receipt its own list, so clearing _currentPosLines after the save
            // does not empty the receipt's lines. The line objects themselves are shared. Unlike
            // the invoice-payment receipt, this one carries its subtotal, tax and total
            // explicitly, and the method defaults to Cash.
            var rec = new Receipt
            {
                Type = ReceiptType.DirectCashSale,
                CustomerId = custId,
                CustomerName = customer != null ? customer.Name : "Walk-In Cash Customer",
                ReceiptDate = DateTime.Now,
                PaymentMethod = _recMethodCombo.SelectedItem?.ToString() ?? "Cash",
                ReferenceNumber = _recRefText.Text.Trim(),
                Notes = _recNotesText.Text.Trim(),
                PosLines = _currentPosLines.ToList(),
                Subtotal = sub,
                TaxAmount = tax,
                TotalAmount = total
            };

            // As with invoice payments, only a non-empty error text counts as failure.
            _db.RecordDirectCashSaleReceipt(rec, out var err);
            if (!string.IsNullOrEmpty(err))
            {
                MessageBox.Show(err, "POS Sale Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Lines are cleared only after success, so a failed sale keeps them for a retry.
            // Reference and notes are not cleared here.
            _currentPosLines.Clear();
            RefreshPosLinesGrid();
            RefreshAllViews();

            if (dialogRes == DialogResult.Yes)
            {
                PrintableDocumentGenerator.PrintReceiptNative(rec, _db.Settings);
            }
        }

        /// <summary>
        /// Builds the Inventory tab. A fixed-height form group is docked at the top, with controls
        /// placed at pixel positions, and the catalog grid fills the rest.
        /// </summary>
        private TabPage BuildInventoryTab()
        {
            var page = new TabPage("Inventory") { BackColor = Color.White, Padding = new Padding(10) };
            page.AutoScroll = true;

            var formGroup = new GroupBox
            {
                Text = "Add / Edit Physical Inventory Item (Supports Count Quantities & Continuous Weight/Volume Units)",
                Dock = DockStyle.Top,
                Height = 175,
                Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold)
            };

            AddFieldLabel(formGroup, "SKU / Code:", 16, 30);
            _itemSkuText = new TextBox { Location = new Point(98, 26), Width = 140 };
            formGroup.Controls.Add(_itemSkuText);

            AddFieldLabel(formGroup, "Item Name:", 255, 30);
            _itemNameText = new TextBox { Location = new Point(335, 26), Width = 290 };
            formGroup.Controls.Add(_itemNameText);

            AddFieldLabel(formGroup, "Category:", 640, 30);
            _itemCategoryText = new TextBox { Location = new Point(710, 26), Width = 180, Text = "General" };
            formGroup.Controls.Add(_itemCategoryText);

            AddFieldLabel(formGroup, "Description:", 905, 30);
            _itemDescText = new TextBox { Location = new Point(988, 26), Width = 310 };
            formGroup.Controls.Add(_itemDescText);

            AddFieldLabel(formGroup, "Measure Type:", 16, 72);
            _itemMeasureCatCombo = new ComboBox { Location = new Point(112, 68), Width = 145, DropDownStyle = ComboBoxStyle.DropDownList };
            // The list order must match the UomCategory enum order, because the selected index is
            // cast directly to it in the handler below and when the item is saved.
            _itemMeasureCatCombo.Items.AddRange(["Quantity (Count)", "Weight (Mass)", "Volume (Liquid)", "Length (Linear)"]);
            // Set before the handler below is attached, so the handler does not run for it. The
            // base-unit list is filled by hand below instead.
            _itemMeasureCatCombo.SelectedIndex = 0;
            // Refills the base-unit list for the chosen measure type and selects its first unit.
            // It runs when the user changes the type, and from ResetInventoryForm when the index
            // there actually changes.
            _itemMeasureCatCombo.SelectedIndexChanged += (s, e) =>
            {
                var cat = (UomCategory)_itemMeasureCatCombo.SelectedIndex;
                _itemBaseUomCombo.Items.Clear();
                foreach (var u in UnitOfMeasureEngine.GetUnitsForCategory(cat))
                {
                    _itemBaseUomCombo.Items.Add(u);
                }
                if (_itemBaseUomCombo.Items.Count > 0)
                {
                    _itemBaseUomCombo.SelectedIndex = 0;
                }
            };
            formGroup.Controls.Add(_itemMeasureCatCombo);

            AddFieldLabel(formGroup, "Base UoM:", 270, 72);
            _itemBaseUomCombo = new ComboBox { Location = new Point(345, 68), Width = 95, DropDownStyle = ComboBoxStyle.DropDownList };
            // Fills the initial base-unit list for the Quantity category, which matches the
            // measure type preset to index 0.
            foreach (var u in UnitOfMeasureEngine.GetUnitsForCategory(UomCategory.Quantity))
            {
                _itemBaseUomCombo.Items.Add(u);
            }
            _itemBaseUomCombo.SelectedIndex = 0;
            formGroup.Controls.Add(_itemBaseUomCombo);

            AddFieldLabel(formGroup, "Unit Cost ($):", 455, 72);
            _itemCostNum = new NumericUpDown { Location = new Point(545, 68), Width = 100, DecimalPlaces = 4, Maximum = 1000000 };
            formGroup.Controls.Add(_itemCostNum);

            AddFieldLabel(formGroup, "Sell Price ($):", 660, 72);
            _itemPriceNum = new NumericUpDown { Location = new Point(750, 68), Width = 105, DecimalPlaces = 4, Maximum = 1000000 };
            formGroup.Controls.Add(_itemPriceNum);

            AddFieldLabel(formGroup, "Stock On Hand:", 870, 72);
            // Stock allows negative values down to -1,000,000.
            _itemStockNum = new NumericUpDown { Location = new Point(975, 68), Width = 115, DecimalPlaces = 4, Minimum = -1000000, Maximum = 10000000 };
            formGroup.Controls.Add(_itemStockNum);

            AddFieldLabel(formGroup, "Reorder At:", 1100, 72);
            _itemReorderNum = new NumericUpDown { Location = new Point(1180, 68), Width = 90, DecimalPlaces = 2, Maximum = 1000000, Value = 5 };
            formGroup.Controls.Add(_itemReorderNum);

            _itemTaxableCheck = new CheckBox { Text = "Taxable Item", Location = new Point(16, 118), AutoSize = true, Checked = true };
            formGroup.Controls.Add(_itemTaxableCheck);

            var saveItemBtn = CreateActionButton("Save Inventory Item", new Point(150, 112), new Size(170, 38), Color.FromArgb(30, 64, 175));
            saveItemBtn.Click += OnSaveInventoryItemClicked;
            formGroup.Controls.Add(saveItemBtn);

            var clearItemBtn = CreateActionButton("New / Clear", new Point(328, 112), new Size(120, 38), Color.FromArgb(71, 85, 105));
            clearItemBtn.Click += (s, e) => ResetInventoryForm();
            formGroup.Controls.Add(clearItemBtn);

            var deleteItemBtn = CreateActionButton("Delete Selected Item", new Point(456, 112), new Size(170, 38), Color.FromArgb(185, 28, 28));
            deleteItemBtn.Click += OnDeleteSelectedInventoryItemClicked;
            formGroup.Controls.Add(deleteItemBtn);

            AddFieldLabel(formGroup, "Instant Indexed Search:", 650, 120);
            _itemSearchBox = new TextBox { Location = new Point(805, 116), Width = 320 };
            // The catalog grid reloads on every change to the search text.
            _itemSearchBox.TextChanged += (s, e) => RefreshInventoryGrid();
            formGroup.Controls.Add(_itemSearchBox);

            var gridGroup = new GroupBox
            {
                Text = "Physical Inventory Catalog (Right-Click or Double-Click Any Row to Edit or Delete Item)",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
                Padding = new Padding(10)
            };

            _inventoryGrid = CreateStandardGrid(new Point(10, 24), new Size(1280, 480));
            _inventoryGrid.Dock = DockStyle.Fill;
            // The Id column is hidden but kept, because the edit and delete handlers find the
            // selected item through it.
            _inventoryGrid.Columns.Add("Id", "Id");
            _inventoryGrid.Columns["Id"].Visible = false;
            _inventoryGrid.Columns.Add("Sku", "SKU");
            _inventoryGrid.Columns.Add("Name", "Item Name");
            _inventoryGrid.Columns.Add("Category", "Category");
            _inventoryGrid.Columns.Add("MeasureType", "Measure Type");
            _inventoryGrid.Columns.Add("BaseUom", "Base UoM");
            _inventoryGrid.Columns.Add("CompatUnits", "Compatible Invoice Units");
            _inventoryGrid.Columns.Add("Cost", "Unit Cost");
            _inventoryGrid.Columns.Add("Price", "Selling Price");
            _inventoryGrid.Columns.Add("Stock", "Physical Stock On Hand");
            _inventoryGrid.Columns.Add("Reorder", "Reorder Point");
            _inventoryGrid.Columns.Add("Status", "Stock Status");
            _inventoryGrid.CellDoubleClick += OnInventoryGridRowDoubleClicked;

            var invMenu = new ContextMenuStrip();
            // The Edit menu item reuses the double-click handler, passing synthetic arguments with
            // column 0 and the current row index.
            invMenu.Items.Add("Edit Selected Inventory Item", null, (s, e) => { if (_inventoryGrid.CurrentRow != null) OnInventoryGridRowDoubleClicked(_inventoryGrid, new DataGridViewCellEventArgs(0, _inventoryGrid.CurrentRow.Index)); });
            invMenu.Items.Add(new ToolStripSeparator());
            invMenu.Items.Add("Delete Selected Inventory Item", null, OnDeleteSelectedInventoryItemClicked);
            AttachRightClickContextMenu(_inventoryGrid, invMenu);

            gridGroup.Controls.Add(_inventoryGrid);
            // The fill group is added before the top group and then brought to the front. Docking
            // lays out the top group first and the grid takes the remaining space, so it is not
            // drawn under the form.
            page.Controls.Add(gridGroup);
            page.Controls.Add(formGroup);
            gridGroup.BringToFront();

            return page;
        }

        /// <summary>
        /// Saves the form as an inventory item. SKU and name must not be blank or whitespace.
        /// </summary>
        private void OnSaveInventoryItemClicked(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_itemSkuText.Text) || string.IsNullOrWhiteSpace(_itemNameText.Text))
            {
                MessageBox.Show("SKU and Item Name are required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // When an item is being edited, the stored copy is loaded and overwritten field by
            // field. If it is no longer found, a new item is created instead.
            var item = _editingItemId == null ? new InventoryItem() : _db.GetInventoryItemById(_editingItemId) ?? new InventoryItem();
            item.Sku = _itemSkuText.Text.Trim();
            item.Name = _itemNameText.Text.Trim();
            item.Category = _itemCategoryText.Text.Trim();
            item.Description = _itemDescText.Text.Trim();
            // The measure type is taken from the list position, which depends on the list matching
            // the enum order.
            item.MeasureCategory = (UomCategory)_itemMeasureCatCombo.SelectedIndex;
            // Falls back to pcs when no base unit is selected.
            item.BaseUom = _itemBaseUomCombo.SelectedItem?.ToString() ?? "pcs";
            item.UnitCost = _itemCostNum.Value;
            item.UnitPrice = _itemPriceNum.Value;
            item.StockOnHand = _itemStockNum.Value;
            item.ReorderPoint = _itemReorderNum.Value;
            item.IsTaxable = _itemTaxableCheck.Checked;

            // After the upsert, the form is reset to add mode and all views are reloaded.
            _db.UpsertInventoryItem(item);
            ResetInventoryForm();
            RefreshAllViews();
        }

        /// <summary>
        /// Returns the form to add mode with its defaults: General category, reorder point 5,
        /// taxable checked. Setting the measure type index to 0 refills the base-unit list only if
        /// the index was not already 0. Otherwise the current base-unit selection stays as it is.
        /// </summary>
        private void ResetInventoryForm()
        {
            _editingItemId = null;
            _itemSkuText.Clear();
            _itemNameText.Clear();
            _itemCategoryText.Text = "General";
            _itemDescText.Clear();
            _itemMeasureCatCombo.SelectedIndex = 0;
            _itemCostNum.Value = 0;
            _itemPriceNum.Value = 0;
            _itemStockNum.Value = 0;
            _itemReorderNum.Value = 5;
            _itemTaxableCheck.Checked = true;
        }
    }
}
