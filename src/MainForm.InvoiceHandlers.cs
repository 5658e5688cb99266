/*
 * Runs the invoice builder of the main form. It searches inventory into a dropdown, fills line
 * fields from the chosen item and converts price and quantity between units. It keeps the lines in
 * _currentInvoiceLines, edits them through the grid, and saves, loads, prints, deletes and
 * completes invoices through _db. _currentInvoiceLines is the working list all handlers share: the
 * grid is always rebuilt from it, and each rebuild creates a fresh draft invoice from the form
 * controls to show totals. Edit mode lives in _editingInvoiceId, which is set when a history row
 * is double-clicked and cleared by ResetInvoiceBuilder. While it is set, drafts keep the stored
 * invoice's id, number, amount paid and inventory-deducted flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;

namespace QuickLedger
{
    public sealed partial class MainForm : Form
    {
        #region Invoice Handlers

        /// <summary>
        /// Rebuilds the dropdown from up to 40 active matches each time the typed text changes.
        /// _suppressItemSearchTextChanged guards against this handler running again while it
        /// rewrites the combo's items and text.
        /// </summary>
        private void OnInvoiceInventorySearchTextUpdate(object? sender, EventArgs e)
        {
            if (_suppressItemSearchTextChanged) return;

            // Text and caret are captured before the rebuild because clearing Items and opening
            // the dropdown can replace the edit text and caret; both are put back after EndUpdate.
            string typedText = _invSearchableItemCombo.Text;
            int selectionStart = _invSearchableItemCombo.SelectionStart;

            var matches = _db.SearchInventoryIndexed(typedText, maxResults: 40, activeOnly: true);

            _suppressItemSearchTextChanged = true;
            _invSearchableItemCombo.BeginUpdate();
            _invSearchableItemCombo.Items.Clear();
            foreach (var item in matches)
            {
                _invSearchableItemCombo.Items.Add(new ComboItem(item.Id, item.DisplaySearchText));
            }
            _invSearchableItemCombo.EndUpdate();
            // The list opens only when there is at least one match, so text with no matches closes
            // it.
            _invSearchableItemCombo.DroppedDown = matches.Count > 0;
            Cursor.Current = Cursors.Default;

            _invSearchableItemCombo.Text = typedText;
            // The caret is clamped to the text length, so a stored caret of 5 in restored text
            // "ab" becomes 2.
            _invSearchableItemCombo.SelectionStart = Math.Min(selectionStart, _invSearchableItemCombo.Text.Length);
            _invSearchableItemCombo.SelectionLength = 0;

            _suppressItemSearchTextChanged = false;
        }

        /// <summary>
        /// Copies description, tax flag and price from the stored item. It limits the unit list to
        /// units compatible with the item's base unit and selects the base unit, so new lines start
        /// priced per base unit.
        /// </summary>
        private void OnInvoiceInventoryItemSelected(object? sender, EventArgs e)
        {
            if (_invSearchableItemCombo.SelectedItem is not ComboItem ci) return;
            var item = _db.GetInventoryItemById(ci.Id);
            if (item == null) return;

            _invLineDescText.Text = item.Description;
            _invLineTaxableCheck.Checked = item.IsTaxable;

            var compat = UnitOfMeasureEngine.GetCompatibleUnits(item.BaseUom);
            _invLineUomCombo.Items.Clear();
            foreach (var c in compat) _invLineUomCombo.Items.Add(c);
            _invLineUomCombo.SelectedItem = item.BaseUom;

            // The price is clamped into 0..Maximum because NumericUpDown throws on values outside
            // its range; a stored price of -2 shows as 0.
            _invLinePriceNum.Value = Math.Min(_invLinePriceNum.Maximum, Math.Max(0m, item.UnitPrice));
            UpdateInvoiceLineUomPreview();
        }

        /// <summary>
        /// Reprices from the stored base-unit price each time rather than from the price box, so a
        /// price typed by hand is replaced whenever the unit changes.
        /// </summary>
        private void OnInvoiceLineUomChanged(object? sender, EventArgs e)
        {
            if (_invSearchableItemCombo.SelectedItem is not ComboItem ci) return;
            var item = _db.GetInventoryItemById(ci.Id);
            if (item == null || _invLineUomCombo.SelectedItem == null) return;

            string chosenUom = _invLineUomCombo.SelectedItem.ToString()!;
            decimal convertedPrice = UnitOfMeasureEngine.ConvertUnitPrice(item.UnitPrice, item.BaseUom, chosenUom);
            _invLinePriceNum.Value = Math.Min(_invLinePriceNum.Maximum, Math.Max(0m, convertedPrice));
            UpdateInvoiceLineUomPreview();
        }

        /// <summary>
        /// Only rewrites the hint label; the quantity is converted from the chosen unit to the base
        /// unit to show how much stock a sale would deduct, next to the stock on hand.
        /// </summary>
        private void UpdateInvoiceLineUomPreview()
        {
            if (_invSearchableItemCombo.SelectedItem is not ComboItem ci) return;
            var item = _db.GetInventoryItemById(ci.Id);
            if (item == null || _invLineUomCombo.SelectedItem == null) return;

            string chosenUom = _invLineUomCombo.SelectedItem.ToString()!;
            decimal qty = _invLineQtyNum.Value;
            decimal baseQty = UnitOfMeasureEngine.ConvertQuantity(qty, chosenUom, item.BaseUom);

            _invConversionHintLabel.Text = $"Selected: [{item.Sku}] {item.Name}  |  Selling {qty:N3} {chosenUom} = Deducts {baseQty:N4} {item.BaseUom} from stock (Available: {item.StockOnHand:N2} {item.BaseUom})";
        }

        /// <summary>
        /// Snapshots the current field values into a new line; later edits to the fields don't
        /// change lines already added.
        /// </summary>
        private void OnAddInvoiceLineClicked(object? sender, EventArgs e)
        {
            // If nothing was picked from the dropdown, the top search match for the typed text is
            // picked, which fills its price, unit, description and tax flag, so typing a SKU and
            // clicking Add still works.
            if (_invSearchableItemCombo.SelectedItem is not ComboItem ci)
            {
                var matches = _db.SearchInventoryIndexed(_invSearchableItemCombo.Text, 1, activeOnly: true);
                if (matches.Count == 0)
                {
                    MessageBox.Show("Please select an inventory item from the searchable dropdown.", "Item Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                ci = new ComboItem(matches[0].Id, matches[0].DisplaySearchText);
                // Items.Add returns the new index, so the fallback match is appended and selected
                // in one step.
                _invSearchableItemCombo.SelectedIndex = _invSearchableItemCombo.Items.Add(ci);
            }

            var item = _db.GetInventoryItemById(ci.Id);
            if (item == null) return;

            // With no unit selected the base unit is used, making the conversion base-to-base.
            string selectedUom = _invLineUomCombo.SelectedItem?.ToString() ?? item.BaseUom;
            decimal qty = _invLineQtyNum.Value;
            decimal baseQty = UnitOfMeasureEngine.ConvertQuantity(qty, selectedUom, item.BaseUom);

            var line = new DocumentLineItem
            {
                ItemId = item.Id,
                Sku = item.Sku,
                ItemName = item.Name,
                Description = _invLineDescText.Text.Trim(),
                SelectedUom = selectedUom,
                BaseUom = item.BaseUom,
                Quantity = qty,
                BaseUomQuantity = baseQty,
                UnitPrice = _invLinePriceNum.Value,
                LineDiscountPercent = _db.Settings.EnableDiscounts && _db.Settings.EnableLineItemDiscounts ? _invLineDiscPercentNum.Value : 0m,
                IsTaxable = _invLineTaxableCheck.Checked
            };

            _currentInvoiceLines.Add(line);
            // Rebuilding the grid also recalculates the draft totals label.
            RefreshInvoiceLinesGrid();

            // Only quantity and discount are reset; price, unit, description and tax flag stay for
            // the next line.
            SetNumericValueSafe(_invLineQtyNum, 1.000m);
            SetNumericValueSafe(_invLineDiscPercentNum, 0m);
            _invSearchableItemCombo.Focus();
        }

        /// <summary>
        /// Writes an edited row back into the line at the same index, which relies on the grid rows
        /// being in _currentInvoiceLines order as RefreshInvoiceLinesGrid adds them.
        /// </summary>
        private void OnInvoiceLinesGridCellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _currentInvoiceLines.Count) return;
            var line = _currentInvoiceLines[e.RowIndex];
            var row = _invLinesGrid.Rows[e.RowIndex];

            line.Description = row.Cells["Desc"].Value?.ToString() ?? "";
            
            // Cells hold formatted text, such as "1,234.500" from N3, so symbols and the culture's
            // group separators are stripped before parsing; that example parses as 1234.5.
            string qtyStr = (row.Cells["Qty"].Value?.ToString() ?? "").Replace("$", "").Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "").Trim();
            // A quantity is taken only if it parses and is above zero; otherwise the old quantity
            // stays and the deferred refresh redraws it.
            if (decimal.TryParse(qtyStr, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal q) && q > 0)
            {
                line.Quantity = q;
                var item = _db.GetInventoryItemById(line.ItemId);
                // The base quantity is recomputed from the line's own unit; if the item no longer
                // exists it falls back to the quantity unchanged.
                line.BaseUomQuantity = item != null ? UnitOfMeasureEngine.ConvertQuantity(line.Quantity, line.SelectedUom, item.BaseUom) : line.Quantity;
            }

            string priceStr = (row.Cells["Price"].Value?.ToString() ?? "").Replace("$", "").Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, "").Trim();
            // NumberStyles.Any also accepts the current culture's currency symbol from the C4
            // text; negative prices are rejected and the old price kept.
            if (decimal.TryParse(priceStr, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal p) && p >= 0)
            {
                line.UnitPrice = p;
            }

            string discStr = (row.Cells["Disc"].Value?.ToString() ?? "").Replace("%", "").Trim();
            // "12.5%" parses as 12.5; results are clamped to 0..100, so 150 becomes 100 and -5
            // becomes 0.
            if (decimal.TryParse(discStr, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal dp))
            {
                line.LineDiscountPercent = Math.Min(100m, Math.Max(0m, dp));
            }

            // The rebuild is deferred with BeginInvoke because clearing rows from inside
            // CellEndEdit can raise a reentrant-call exception in DataGridView.
            BeginInvoke(new Action(RefreshInvoiceLinesGrid));
        }

        /// <summary>
        /// Cells get formatted text that OnInvoiceLinesGridCellEndEdit later parses back, and the
        /// value order must match the grid's column order.
        /// </summary>
        private void RefreshInvoiceLinesGrid()
        {
            _invLinesGrid.Rows.Clear();
            foreach (var line in _currentInvoiceLines)
            {
                _invLinesGrid.Rows.Add(
                    line.Sku,
                    line.ItemName,
                    line.Description,
                    line.Quantity.ToString("N3"),
                    line.SelectedUom,
                    $"{line.BaseUomQuantity:N4} {line.BaseUom}",
                    line.UnitPrice.ToString("C4"),
                    line.LineDiscountPercent.ToString("N1") + "%",
                    line.IsTaxable ? "Yes" : "No",
                    line.LineTotal.ToString("C2")
                );
            }
            RecalculateDraftInvoiceUI();
        }

        /// <summary>
        /// Builds an invoice from control values without saving it. When not editing, each call
        /// makes a new id, so the saved invoice takes the id from the build done in
        /// OnSaveInvoiceClicked.
        /// </summary>
        private Invoice BuildDraftInvoiceFromForm()
        {
            string custId = "";
            if (_invCustomerCombo.SelectedItem is ComboItem ci) custId = ci.Id;
            // With no customer chosen the lookup uses an empty id; a null result gives an empty
            // name and no tax exemption.
            var cust = _db.GetCustomerById(custId);

            var invoice = new Invoice
            {
                Id = _editingInvoiceId ?? Guid.NewGuid().ToString("N"),
                CustomerId = custId,
                CustomerName = cust != null ? cust.Name : "",
                InvoiceDate = _invDatePicker.Value.Date,
                DueDate = _invDueDatePicker.Value.Date,
                Lines = _currentInvoiceLines.ToList(),
                InvoiceDiscountMode = _invDiscountModeCombo.SelectedIndex == 0 ? DiscountMode.Percentage : DiscountMode.FixedAmount,
                InvoiceDiscountValue = _invDiscountValNum.Value,
                TaxRatePercent = _invTaxRateNum.Value,
                ShippingAmount = _invShippingNum.Value,
                Notes = _invNotesText.Text.Trim()
            };

            // Status is parsed case-insensitively from the combo text; no selection is read as
            // "Open", and unknown text also falls back to Open.
            if (Enum.TryParse<InvoiceStatus>(_invStatusCombo.SelectedItem?.ToString() ?? "Open", true, out var status))
            {
                invoice.Status = status;
            }
            else
            {
                invoice.Status = InvoiceStatus.Open;
            }

            // When editing, number, payments and the deducted flag come from the stored invoice so
            // rebuilding from the form doesn't drop them.
            if (_editingInvoiceId != null)
            {
                var existing = _db.GetInvoiceById(_editingInvoiceId);
                if (existing != null)
                {
                    invoice.InvoiceNumber = existing.InvoiceNumber;
                    invoice.AmountPaid = existing.AmountPaid;
                    invoice.InventoryDeducted = existing.InventoryDeducted;
                }
            }

            // Totals are computed against current settings; the customer's tax-exempt flag applies
            // only when a customer was found.
            invoice.RecalculateTotals(_db.Settings, cust?.TaxExempt ?? false);
            return invoice;
        }

        /// <summary>
        /// Runs on every grid rebuild, so each line change rebuilds a full draft just to refresh
        /// this label.
        /// </summary>
        private void RecalculateDraftInvoiceUI()
        {
            var draft = BuildDraftInvoiceFromForm();
            _invTotalsSummaryLabel.Text = $"Subtotal: {draft.Subtotal:C2}   |   Discount: -{draft.InvoiceDiscountAmount:C2}   |   {_db.Settings.TaxLabel}: {draft.TaxAmount:C2}   |   Shipping: {draft.ShippingAmount:C2}   |   TOTAL: {draft.TotalAmount:C2}   (Balance Due: {draft.BalanceDue:C2})";
        }

        private void OnSaveInvoiceClicked(object? sender, EventArgs e)
        {
            // Checks run in order: customer first, then at least one line, before anything is
            // built or saved.
            if (_invCustomerCombo.SelectedItem is not ComboItem)
            {
                MessageBox.Show("Please select a customer for this invoice.", "Customer Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_currentInvoiceLines.Count == 0)
            {
                MessageBox.Show("Please add at least one inventory item line to the invoice.", "Lines Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var invoice = BuildDraftInvoiceFromForm();
            _db.SaveInvoice(invoice, out string err);

            // A non-empty error means the save was refused; the builder is left as is so the user
            // can correct it.
            if (!string.IsNullOrEmpty(err))
            {
                MessageBox.Show(err, "Stock Validation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            MessageBox.Show($"Invoice {invoice.InvoiceNumber} saved! Total: {invoice.TotalAmount:C2} (Status: {invoice.Status}).", "Invoice Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The builder is reset before views refresh, so the saved invoice no longer counts as
            // being edited.
            ResetInvoiceBuilder();
            RefreshAllViews();
        }

        /// <summary>
        /// Leaves edit mode and restores new-invoice defaults. The due date is 30 days after today,
        /// and the tax rate and shipping come from settings.
        /// </summary>
        private void ResetInvoiceBuilder()
        {
            _editingInvoiceId = null;
            if (_invEditorGroup != null) _invEditorGroup.Text = "Invoice Builder — New Invoice";
            if (_saveInvBtn != null) _saveInvBtn.Text = "Create";
            _currentInvoiceLines.Clear();
            _invDatePicker.Value = DateTime.Today;
            _invDueDatePicker.Value = _invDatePicker.Value.Date.AddDays(30);
            _invNotesText.Clear();
            SetNumericValueSafe(_invDiscountValNum, 0m);
            SetNumericValueSafe(_invTaxRateNum, _db.Settings.DefaultTaxRatePercent);
            SetNumericValueSafe(_invShippingNum, _db.Settings.DefaultShippingAmount);
            _invStatusCombo.SelectedIndex = 0;
            // The grid refresh also recomputes the totals label for the emptied builder.
            RefreshInvoiceLinesGrid();
        }

        /// <summary>
        /// Loads a stored invoice into the builder for editing; clicks on the header row come with
        /// index -1 and are ignored.
        /// </summary>
        private void OnInvoiceHistoryRowDoubleClicked(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            string id = _allInvoicesGrid.Rows[e.RowIndex].Cells["Id"].Value?.ToString()!;
            var inv = _db.GetInvoiceById(id);
            if (inv == null) return;

            _editingInvoiceId = inv.Id;
            if (_invEditorGroup != null) _invEditorGroup.Text = $"Invoice Builder — Editing {inv.InvoiceNumber} ({inv.CustomerName})";
            if (_saveInvBtn != null) _saveInvBtn.Text = "Update";

            // The customer is matched by id; if no entry matches, the previous selection is left
            // in place.
            for (int i = 0; i < _invCustomerCombo.Items.Count; i++)
            {
                if (_invCustomerCombo.Items[i] is ComboItem ci && ci.Id == inv.CustomerId)
                {
                    _invCustomerCombo.SelectedIndex = i;
                    break;
                }
            }

            _invDatePicker.Value = inv.InvoiceDate;
            _invDueDatePicker.Value = inv.DueDate;
            _invStatusCombo.SelectedItem = inv.Status.ToString();
            _invNotesText.Text = inv.Notes;
            _invDiscountModeCombo.SelectedIndex = inv.InvoiceDiscountMode == DiscountMode.Percentage ? 0 : 1;
            SetNumericValueSafe(_invDiscountValNum, inv.InvoiceDiscountValue);
            SetNumericValueSafe(_invTaxRateNum, inv.TaxRatePercent);
            SetNumericValueSafe(_invShippingNum, inv.ShippingAmount);

            // Lines are copied into new objects, so grid edits change the copies and not the
            // objects held by inv.
            _currentInvoiceLines = inv.Lines.Select(l => new DocumentLineItem
            {
                ItemId = l.ItemId,
                Sku = l.Sku,
                ItemName = l.ItemName,
                Description = l.Description,
                SelectedUom = l.SelectedUom,
                BaseUom = l.BaseUom,
                Quantity = l.Quantity,
                BaseUomQuantity = l.BaseUomQuantity,
                UnitPrice = l.UnitPrice,
                LineDiscountPercent = l.LineDiscountPercent,
                IsTaxable = l.IsTaxable
            }).ToList();

            RefreshInvoiceLinesGrid();
        }

        /// <summary>
        /// Prints the invoice in the current row with its customer record, which may be null if the
        /// customer is gone.
        /// </summary>
        private void OnPrintSelectedInvoiceClicked(object? sender, EventArgs e)
        {
            if (_allInvoicesGrid.CurrentRow == null)
            {
                MessageBox.Show("Select an invoice in the table below first.", "Select Invoice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string id = _allInvoicesGrid.CurrentRow.Cells["Id"].Value?.ToString()!;
            var inv = _db.GetInvoiceById(id);
            if (inv == null) return;
            var cust = _db.GetCustomerById(inv.CustomerId);
            PrintableDocumentGenerator.PrintInvoiceNative(inv, cust, _db.Settings);
        }

        private void OnDeleteSelectedInvoiceClicked(object? sender, EventArgs e)
        {
            if (_allInvoicesGrid.CurrentRow == null)
            {
                MessageBox.Show("Please select an invoice in the table first.", "Select Invoice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string id = _allInvoicesGrid.CurrentRow.Cells["Id"].Value?.ToString()!;
            DeleteInvoiceByIdWithConfirmation(id);
        }

        /// <summary>
        /// Asks before deleting; the message states that stock deducted by the invoice will be
        /// restored.
        /// </summary>
        private void DeleteInvoiceByIdWithConfirmation(string invoiceId)
        {
            var inv = _db.GetInvoiceById(invoiceId);
            if (inv == null) return;

            var confirm = MessageBox.Show(
                $"Are you sure you want to permanently delete Invoice {inv.InvoiceNumber} ({inv.CustomerName}, Total: {inv.TotalAmount:C2})?\r\n\r\nAny physical stock deducted by this invoice will be restored to inventory.",
                "Confirm Delete Invoice",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (confirm != DialogResult.Yes) return;

            if (_db.DeleteInvoice(invoiceId, out string err))
            {
                // The builder is reset only if the deleted invoice is the one currently open for
                // editing.
                if (_editingInvoiceId == invoiceId) ResetInvoiceBuilder();
                RefreshAllViews();
            }
            else
            {
                MessageBox.Show(err, "Delete Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Marks an invoice paid by recording one receipt for its whole remaining balance, then
        /// optionally prints it.
        /// </summary>
        private void CompleteInvoiceWithConfirmationDialog(string invoiceId)
        {
            var inv = _db.GetInvoiceById(invoiceId);
            if (inv == null) return;
            // A zero or negative balance records nothing and only offers to print.
            if (inv.BalanceDue <= 0m)
            {
                var cust = _db.GetCustomerById(inv.CustomerId);
                var printPrompt = MessageBox.Show(
                    $"Invoice {inv.InvoiceNumber} is already fully paid ({inv.TotalAmount:C2}). Would you like to print it now?",
                    "Invoice Already Completed",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (printPrompt == DialogResult.Yes) PrintableDocumentGenerator.PrintInvoiceNative(inv, cust, _db.Settings);
                return;
            }

            decimal balance = inv.BalanceDue;
            var confirmResult = PrintableDocumentGenerator.ShowCompleteAndPrintConfirmationDialog(this, "Complete Invoice & Confirm Print", $"Complete Invoice {inv.InvoiceNumber} for {inv.CustomerName}?\r\nRemaining Balance to Mark Paid: {balance:C2}");
            // Cancel aborts, Yes completes and prints, and any other result completes without
            // printing.
            if (confirmResult == DialogResult.Cancel) return;

            var rcpt = new Receipt
            {
                Type = ReceiptType.InvoicePayment,
                CustomerId = inv.CustomerId,
                CustomerName = inv.CustomerName,
                ReceiptDate = DateTime.Now,
                PaymentMethod = _recMethodCombo != null && _recMethodCombo.SelectedItem != null ? _recMethodCombo.SelectedItem.ToString()! : "Check",
                ReferenceNumber = _recRefText != null ? _recRefText.Text.Trim() : "",
                Notes = $"Completed full balance of {inv.InvoiceNumber}",
                Allocations = new List<InvoicePaymentAllocation> { new InvoicePaymentAllocation { InvoiceId = inv.Id, InvoiceNumber = inv.InvoiceNumber, AppliedAmount = balance } }
            };

            _db.RecordInvoicePaymentReceipt(rcpt, out string err);
            if (!string.IsNullOrEmpty(err))
            {
                MessageBox.Show(err, "Complete Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            RefreshAllViews();
            if (confirmResult == DialogResult.Yes)
            {
                // The invoice is reloaded so the printout shows the new paid amounts, falling back
                // to the earlier copy if the reload finds nothing.
                var updatedInv = _db.GetInvoiceById(invoiceId) ?? inv;
                var cust = _db.GetCustomerById(inv.CustomerId);
                PrintableDocumentGenerator.PrintInvoiceNative(updatedInv, cust, _db.Settings);
            }
        }

        #endregion
    }
}
