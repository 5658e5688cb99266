/*
 * Builds the reports tab: it reads the customer filter, the date range and the chosen report type
 * from the tab's controls, then rebuilds one shared grid and the summary label for that report.
 * Invoices, receipts and customers are fetched and filtered once, up front, and then each report
 * branch aggregates those lists in its own way. Every branch first clears the grid's columns and
 * rows and then defines its own, so the report type can change without stale columns. Stock
 * valuation ignores the customer and date filters.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QuickLedger;

public sealed partial class MainForm : Form
{
    private void RefreshReportsTab()
    {
        // Returns before anything is cleared if the grid or the type combo has not been created
        // yet.
        if (_repGrid == null || _repTypeCombo == null) return;

        // An empty id means no customer filter. It stays empty when there is no current row or
        // when the row's CustomerId cell is null.
        string selectedCustomerId = "";
        string custName = "All Customers";
        if (_repCustomersGrid is not null && _repCustomersGrid.CurrentRow is not null)
        {
            selectedCustomerId = _repCustomersGrid.CurrentRow.Cells["CustomerId"].Value?.ToString() ?? "";
            if (!string.IsNullOrEmpty(selectedCustomerId))
            {
                custName = _repCustomersGrid.CurrentRow.Cells["Name"].Value?.ToString() ?? "Selected Customer";
            }
        }

        _repGrid.Columns.Clear();
        _repGrid.Rows.Clear();

        // Dates are filtered only when the "all dates" check box exists and is unchecked. If the
        // check box is missing, every date is included.
        bool filterDates = _repAllDatesCheck != null && !_repAllDatesCheck.Checked;
        DateTime fromDate = _repFromDatePicker?.Value.Date ?? DateTime.MinValue;
        // The To bound is pushed to the last tick of its day, so a To date at midnight becomes
        // 23:59:59.9999999 and documents timed later that same day still fall inside the inclusive
        // range.
        DateTime toDate = _repToDatePicker?.Value.Date.AddDays(1).AddTicks(-1) ?? DateTime.MaxValue;

        // Void and draft invoices never count toward any report. Both date bounds are inclusive.
        var invoices = _db.GetAllInvoices(null)
            .Where(i => i.Status != InvoiceStatus.Void && i.Status != InvoiceStatus.Draft)
            .Where(i => string.IsNullOrEmpty(selectedCustomerId) || i.CustomerId == selectedCustomerId)
            .Where(i => !filterDates || (i.InvoiceDate >= fromDate && i.InvoiceDate <= toDate))
            .ToList();

        // Receipts are not filtered by status, and both invoice payments and direct cash sales are
        // kept here.
        var allReceipts = _db.GetAllReceipts(null)
            .Where(r => string.IsNullOrEmpty(selectedCustomerId) || r.CustomerId == selectedCustomerId)
            .Where(r => !filterDates || (r.ReceiptDate >= fromDate && r.ReceiptDate <= toDate))
            .ToList();

        // Direct cash sales form their own subset because they act as revenue documents alongside
        // invoices, while invoice payments do not.
        var posSales = allReceipts.Where(r => r.Type == ReceiptType.DirectCashSale).ToList();

        var allCustomers = _db.GetAllCustomers(false)
            .Where(c => string.IsNullOrEmpty(selectedCustomerId) || c.Id == selectedCustomerId)
            .ToList();

        // The branch order must match the combo's item order. Any index past 4, including -1 with
        // nothing selected, falls through to the credit limit report.
        int reportIndex = _repTypeCombo.SelectedIndex;

        if (reportIndex == 0) // Sales by Customer
        {
            // Sales by customer adds one row per customer in the filtered list, including
            // customers with no activity, who show as zero rows.
            _repGrid.Columns.Add("Name", "Customer Name");
            _repGrid.Columns.Add("InvCount", "Invoices Count");
            _repGrid.Columns.Add("InvBilled", "Invoiced Total");
            _repGrid.Columns.Add("PosSales", "Direct POS Sales");
            _repGrid.Columns.Add("TotalSales", "Combined Revenue");
            _repGrid.Columns.Add("Collected", "Total Collected");
            _repGrid.Columns.Add("OpenBal", "Open A/R Balance");

            decimal grandRevenue = 0m;
            decimal grandCollected = 0m;
            decimal grandOpenAR = 0m;

            foreach (var cust in allCustomers)
            {
                var custInvoices = invoices.Where(i => i.CustomerId == cust.Id).ToList();
                var custPos = posSales.Where(r => r.CustomerId == cust.Id).ToList();

                decimal custInvBilled = custInvoices.Sum(i => i.TotalAmount);
                decimal custInvPaid = custInvoices.Sum(i => i.AmountPaid);
                // The open balance comes only from invoices inside the current filters, unlike the
                // credit report, which asks the database per customer.
                decimal custOpenBal = custInvoices.Sum(i => i.BalanceDue);

                decimal custPosSales = custPos.Sum(r => r.TotalAmount);

                decimal custCombinedRevenue = custInvBilled + custPosSales;
                // A direct POS sale counts as both revenue and cash collected. For example,
                // invoices totalling 500 with 200 paid, plus 100 of POS sales, give revenue 600,
                // collected 300 and an open balance of 300.
                decimal custTotalCollected = custInvPaid + custPosSales;

                grandRevenue += custCombinedRevenue;
                grandCollected += custTotalCollected;
                grandOpenAR += custOpenBal;

                _repGrid.Rows.Add(
                    cust.Name,
                    custInvoices.Count,
                    custInvBilled.ToString("C2"),
                    custPosSales.ToString("C2"),
                    custCombinedRevenue.ToString("C2"),
                    custTotalCollected.ToString("C2"),
                    custOpenBal.ToString("C2")
                );
            }

            _repSummaryLabel.Text = $"REPORT SUMMARY ({custName})   •   Combined Revenue: {grandRevenue:C2}   |   Total Collected: {grandCollected:C2}   |   Open A/R Balance: {grandOpenAR:C2}";
        }
        else if (reportIndex == 1) // Sales by Item
        {
            _repGrid.Columns.Add("Sku", "SKU");
            _repGrid.Columns.Add("Name", "Item Name");
            _repGrid.Columns.Add("Category", "Category");
            _repGrid.Columns.Add("BaseUom", "Base UoM");
            _repGrid.Columns.Add("QtySold", "Total Qty/Weight Sold");
            _repGrid.Columns.Add("Revenue", "Gross Revenue");
            _repGrid.Columns.Add("Cogs", "Est. Cost (COGS)");
            _repGrid.Columns.Add("Profit", "Gross Profit ($)");
            _repGrid.Columns.Add("Margin", "Margin (%)");

            // Invoice lines and POS receipt lines are merged into one list. Concat requires both
            // to share an element type, so item totals treat them the same way.
            var allDocLines = invoices.SelectMany(i => i.Lines)
                .Concat(posSales.SelectMany(r => r.PosLines))
                .ToList();

            var allItems = _db.GetAllInventoryItems(false);

            decimal globalRevenue = 0m;
            decimal globalCogs = 0m;

            // Every inventory item gets a row, even one with no sales in the range.
            foreach (var item in allItems)
            {
                var itemLines = allDocLines.Where(l => l.ItemId == item.Id).ToList();
                
                // A stored positive base-unit quantity is used as is. Otherwise the line's
                // quantity is converted from its selected unit to the item's base unit, so mixed
                // units are summed in one measure.
                decimal itemBaseQtySold = itemLines.Sum(l =>
                {
                    if (l.BaseUomQuantity > 0m) return l.BaseUomQuantity;
                    return UnitOfMeasureEngine.ConvertQuantity(l.Quantity, l.SelectedUom, item.BaseUom);
                });

                decimal itemRevenue = itemLines.Sum(l => l.LineTotal);
                // COGS is estimated from the item's current unit cost times the base quantity
                // sold, rounded to cents, and not from a cost recorded at sale time.
                decimal itemCogs = Math.Round(itemBaseQtySold * item.UnitCost, 2);
                decimal itemProfit = itemRevenue - itemCogs;
                // Margin is profit over revenue. For example, revenue 200 and COGS 150 give profit
                // 50 and a margin of 25.0%. Zero or negative revenue shows 0% instead of dividing.
                decimal itemMargin = itemRevenue > 0m ? Math.Round((itemProfit / itemRevenue) * 100m, 1) : 0m;

                globalRevenue += itemRevenue;
                globalCogs += itemCogs;

                _repGrid.Rows.Add(
                    item.Sku,
                    item.Name,
                    item.Category,
                    item.BaseUom,
                    $"{itemBaseQtySold:N3} {item.BaseUom}",
                    itemRevenue.ToString("C2"),
                    itemCogs.ToString("C2"),
                    itemProfit.ToString("C2"),
                    itemMargin.ToString("N1") + "%"
                );
            }

            decimal globalProfit = globalRevenue - globalCogs;
            _repSummaryLabel.Text = $"REPORT SUMMARY ({custName})   •   Item Sales Revenue: {globalRevenue:C2}   |   Estimated COGS: {globalCogs:C2}   |   Gross Profit: {globalProfit:C2}";
        }
        else if (reportIndex == 2) // Receipts & Payments
        {
            _repGrid.Columns.Add("ReceiptNum", "Receipt #");
            _repGrid.Columns.Add("Date", "Date");
            _repGrid.Columns.Add("Type", "Receipt Type");
            _repGrid.Columns.Add("Customer", "Customer");
            _repGrid.Columns.Add("Method", "Payment Method");
            _repGrid.Columns.Add("Ref", "Reference #");
            _repGrid.Columns.Add("Amount", "Amount Collected");

            foreach (var r in allReceipts)
            {
                // Any receipt type other than an invoice payment is labelled as a direct POS sale.
                _repGrid.Rows.Add(
                    r.ReceiptNumber,
                    r.ReceiptDate.ToString("yyyy-MM-dd HH:mm"),
                    r.Type == ReceiptType.InvoicePayment ? "Invoice Payment" : "Direct POS Cash Sale",
                    r.CustomerName,
                    r.PaymentMethod,
                    r.ReferenceNumber,
                    r.TotalAmount.ToString("C2")
                );
            }

            decimal totalColl = allReceipts.Sum(r => r.TotalAmount);
            // Collections are grouped by payment method for the summary, one "method: amount"
            // entry per distinct method.
            var byMethod = allReceipts.GroupBy(r => r.PaymentMethod)
                .Select(g => $"{g.Key}: {g.Sum(x => x.TotalAmount):C2}");

            _repSummaryLabel.Text = $"REPORT SUMMARY ({custName})   •   Total Collections: {totalColl:C2} ({allReceipts.Count} receipts)   |   {string.Join("  •  ", byMethod)}";
        }
        else if (reportIndex == 3) // Stock Valuation
        {
            // Stock valuation uses no customer or date filter, which is why its summary omits the
            // customer name.
            _repGrid.Columns.Add("Sku", "SKU");
            _repGrid.Columns.Add("Name", "Item Name");
            _repGrid.Columns.Add("Measure", "Measure Type");
            _repGrid.Columns.Add("Stock", "Stock On Hand");
            _repGrid.Columns.Add("Reorder", "Reorder Point");
            _repGrid.Columns.Add("Status", "Status");
            _repGrid.Columns.Add("UnitCost", "Unit Cost");
            _repGrid.Columns.Add("AssetVal", "Cost Valuation");
            _repGrid.Columns.Add("RetailVal", "Retail Value");

            decimal totalAsset = 0m;
            decimal totalRetail = 0m;
            int lowCount = 0;

            var allItems = _db.GetAllInventoryItems(false);
            foreach (var item in allItems)
            {
                // Negative stock is clamped to zero, so it never lowers the cost or retail totals.
                decimal itemAssetVal = Math.Round(Math.Max(0m, item.StockOnHand) * item.UnitCost, 2);
                decimal itemRetailVal = Math.Round(Math.Max(0m, item.StockOnHand) * item.UnitPrice, 2);

                totalAsset += itemAssetVal;
                totalRetail += itemRetailVal;

                // Out of stock wins over low stock when both apply.
                string status = item.StockOnHand <= 0m ? "OUT OF STOCK" : item.StockOnHand <= item.ReorderPoint ? "LOW STOCK" : "OK";
                // The count uses only the reorder comparison, so an out-of-stock item is counted
                // too whenever its reorder point is at least its stock.
                if (item.StockOnHand <= item.ReorderPoint) lowCount++;

                _repGrid.Rows.Add(
                    item.Sku,
                    item.Name,
                    item.MeasureCategory.ToString(),
                    $"{item.StockOnHand:N3} {item.BaseUom}",
                    $"{item.ReorderPoint:N2} {item.BaseUom}",
                    status,
                    item.UnitCost.ToString("C2"),
                    itemAssetVal.ToString("C2"),
                    itemRetailVal.ToString("C2")
                );
            }

            _repSummaryLabel.Text = $"REPORT SUMMARY   •   Inventory Asset Value (Cost): {totalAsset:C2}   |   Retail Value: {totalRetail:C2}   |   Items At/Below Reorder: {lowCount}";
        }
        else if (reportIndex == 4) // Sales Tax, Discounts & Shipping
        {
            // One row per invoice, then one per POS sale, all in a single list. The grand totals
            // add both kinds.
            _repGrid.Columns.Add("InvNum", "Document #");
            _repGrid.Columns.Add("Date", "Date");
            _repGrid.Columns.Add("Customer", "Customer");
            _repGrid.Columns.Add("Subtotal", "Subtotal");
            _repGrid.Columns.Add("Discount", "Discounts");
            // The tax column header and the summary label use the configured tax label.
            _repGrid.Columns.Add("Tax", _db.Settings.TaxLabel);
            _repGrid.Columns.Add("Shipping", "Shipping");
            _repGrid.Columns.Add("Total", "Total Billed");

            decimal sumSub = 0m, sumDisc = 0m, sumTax = 0m, sumShip = 0m, sumTotal = 0m;

            foreach (var inv in invoices)
            {
                // An invoice's discount is the sum of its line discounts plus its invoice-level
                // discount. A POS receipt instead supplies a single discount amount.
                decimal lineDisc = inv.Lines.Sum(l => l.DiscountAmount) + inv.InvoiceDiscountAmount;
                sumSub += inv.Subtotal;
                sumDisc += lineDisc;
                sumTax += inv.TaxAmount;
                sumShip += inv.ShippingAmount;
                sumTotal += inv.TotalAmount;

                _repGrid.Rows.Add(
                    inv.InvoiceNumber,
                    inv.InvoiceDate.ToString("yyyy-MM-dd"),
                    inv.CustomerName,
                    inv.Subtotal.ToString("C2"),
                    lineDisc.ToString("C2"),
                    inv.TaxAmount.ToString("C2"),
                    inv.ShippingAmount.ToString("C2"),
                    inv.TotalAmount.ToString("C2")
                );
            }

            foreach (var pos in posSales)
            {
                sumSub += pos.Subtotal;
                sumDisc += pos.DiscountAmount;
                sumTax += pos.TaxAmount;
                sumShip += pos.ShippingAmount;
                sumTotal += pos.TotalAmount;

                _repGrid.Rows.Add(
                    pos.ReceiptNumber,
                    pos.ReceiptDate.ToString("yyyy-MM-dd"),
                    pos.CustomerName,
                    pos.Subtotal.ToString("C2"),
                    pos.DiscountAmount.ToString("C2"),
                    pos.TaxAmount.ToString("C2"),
                    pos.ShippingAmount.ToString("C2"),
                    pos.TotalAmount.ToString("C2")
                );
            }

            _repSummaryLabel.Text = $"REPORT SUMMARY ({custName})   •   Subtotal: {sumSub:C2}   |   Discounts: {sumDisc:C2}   |   {_db.Settings.TaxLabel}: {sumTax:C2}   |   Shipping: {sumShip:C2}   |   Grand Total: {sumTotal:C2}";
        }
        else // Credit Limit & Balance Utilization
        {
            // The credit report is chosen for any index not matched above. It uses the filtered
            // customer list but not the date range.
            _repGrid.Columns.Add("Name", "Customer");
            _repGrid.Columns.Add("Terms", "Payment Terms");
            _repGrid.Columns.Add("TaxStatus", "Tax Status");
            _repGrid.Columns.Add("CreditLimit", "Credit Limit");
            _repGrid.Columns.Add("OpenBal", "Open A/R Balance");
            _repGrid.Columns.Add("AvailCredit", "Available Credit");
            _repGrid.Columns.Add("Utilization", "Credit Utilization %");

            foreach (var cust in allCustomers)
            {
                // The open balance comes from the database by customer id alone, so the date
                // filter does not affect it.
                decimal custOpenBal = _db.GetCustomerOpenBalance(cust.Id);
                // Available credit never goes below zero. A limit of 1000 with a balance of 1250
                // gives 0 available and 125.0% utilization.
                decimal custAvail = Math.Max(0m, cust.CreditLimit - custOpenBal);
                // A zero or negative credit limit shows 0% rather than dividing by it.
                decimal custUtil = cust.CreditLimit > 0m ? Math.Round((custOpenBal / cust.CreditLimit) * 100m, 1) : 0m;

                _repGrid.Rows.Add(
                    cust.Name,
                    cust.PaymentTermsDays == 0 ? "Due on Receipt" : "Net " + cust.PaymentTermsDays,
                    cust.TaxExempt ? "Tax Exempt" : "Taxable",
                    cust.CreditLimit.ToString("C2"),
                    custOpenBal.ToString("C2"),
                    custAvail.ToString("C2"),
                    custUtil.ToString("N1") + "%"
                );
            }

            // The summary requests every customer's open balance a second time rather than reusing
            // the values computed for the rows.
            _repSummaryLabel.Text = $"REPORT SUMMARY ({custName})   •   Customers Shown: {allCustomers.Count}   |   Open A/R Balance: {allCustomers.Sum(c => _db.GetCustomerOpenBalance(c.Id)):C2}";
        }
    }
}
