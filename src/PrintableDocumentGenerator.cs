/*
 * Draws invoices, receipts, an accounts-receivable aging report and the contents of any
 * DataGridView straight onto printer pages with GDI+. It also offers a small modal dialog that
 * asks whether to print after completing a document. Each public Print method builds two closures
 * over its own progress counters and hands them to ExecuteNativePrintJob: one resets the counters
 * when printing begins, and the other draws one page and returns true while rows remain. The
 * framework keeps calling the page closure until it returns false, so each page redraws its
 * headings and then resumes from the saved counter. Layout uses fixed offsets from the left and
 * right edges of the page's margin rectangle, measured in hundredths of an inch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace QuickLedger;

/// <summary>
/// All members are static and keep no state between calls; the progress of each job lives in locals
/// captured by the lambdas of the Print method that started it.
/// </summary>
public static class PrintableDocumentGenerator
{
    /// <summary>
    /// Builds a fixed-size modal form with three buttons and returns the DialogResult of the button
    /// pressed: Yes for print, No for complete only, Cancel for cancel. Through AcceptButton and
    /// CancelButton, Enter triggers the print button and Esc the cancel button, and closing the
    /// window with its close box also yields Cancel. The method only asks; the caller decides what
    /// each result means.
    /// </summary>
    public static DialogResult ShowCompleteAndPrintConfirmationDialog(IWin32Window owner, string title, string summaryText)
    {
        // The using block disposes the form after ShowDialog has returned, so the result is taken
        // before disposal.
        using (Form form = new Form
        {
            Text = title,
            Size = new Size(480, 230),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 9.5F)
        })
        {
            // The printer icon is a text glyph drawn with a symbol font rather than an image.
            Label iconLabel = new Label
            {
                Text = "🖨",
                Font = new Font("Segoe UI Symbol", 24F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 58, 138),
                Location = new Point(20, 20),
                AutoSize = true
            };
            form.Controls.Add(iconLabel);

            // The summary comes first and the fixed question follows after a blank line; the label
            // keeps its 370×105 size, so text beyond that box is not shown.
            Label msgLabel = new Label
            {
                Text = summaryText + "\r\n\r\nWould you like to print this document now using your computer's printer / PDF printer, or cancel?",
                Location = new Point(78, 20),
                Size = new Size(370, 105),
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI", 9.5F)
            };
            form.Controls.Add(msgLabel);

            // In button text a single ampersand marks a mnemonic key, so the doubled one displays
            // a literal &.
            Button btnPrint = new Button
            {
                Text = "Complete && Print...",
                DialogResult = DialogResult.Yes,
                Location = new Point(40, 138),
                Size = new Size(150, 36),
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnPrint.FlatAppearance.BorderSize = 0;
            form.Controls.Add(btnPrint);

            Button btnComplete = new Button
            {
                Text = "Complete Only",
                DialogResult = DialogResult.No,
                Location = new Point(200, 138),
                Size = new Size(130, 36),
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(15, 23, 42),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9F, FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            btnComplete.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            form.Controls.Add(btnComplete);

            Button btnCancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(340, 138),
                Size = new Size(105, 36),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(71, 85, 105),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            form.Controls.Add(btnCancel);

            form.AcceptButton = btnPrint;
            form.CancelButton = btnCancel;

            // ShowDialog blocks until a button or the close box sets the result; because
            // StartPosition is CenterParent, the form is centred over owner.
            return form.ShowDialog(owner);
        }
    }

    /// <summary>
    /// Prints one invoice, spreading its lines over as many pages as needed. Every page repeats the
    /// company header, bill-to block and table headings, while the totals, notes and footer are
    /// drawn only on the page where the last line fits. A null inv prints nothing; a null cust only
    /// leaves out the billing address.
    /// </summary>
    public static void PrintInvoiceNative(Invoice inv, Customer cust, AppSettings settings)
    {
        if (inv == null) return;

        // lineIndex is the next invoice line to draw and is shared by both closures; it is the
        // only state carried from one page to the next.
        int lineIndex = 0;
        ExecuteNativePrintJob($"Invoice_{inv.InvoiceNumber}", () =>
        {
            // Resetting at BeginPrint makes each run of the job start from the first line.
            lineIndex = 0;
        }, (g, bounds) =>
        {
            using (Font titleFont = new Font("Segoe UI", 18, FontStyle.Bold))
            using (Font subTitleFont = new Font("Segoe UI", 11, FontStyle.Bold))
            using (Font headerFont = new Font("Segoe UI", 9.5F, FontStyle.Bold))
            using (Font regularFont = new Font("Segoe UI", 9.25F, FontStyle.Regular))
            using (Font smallFont = new Font("Segoe UI", 8.5F, FontStyle.Regular))
            using (SolidBrush primaryBrush = new SolidBrush(Color.FromArgb(30, 58, 138)))
            using (SolidBrush darkBrush = new SolidBrush(Color.FromArgb(15, 23, 42)))
            using (SolidBrush grayBrush = new SolidBrush(Color.FromArgb(71, 85, 105)))
            using (SolidBrush dangerBrush = new SolidBrush(Color.FromArgb(185, 28, 28)))
            using (SolidBrush tableHeaderBrush = new SolidBrush(Color.FromArgb(30, 58, 138)))
            using (SolidBrush tableRowBrush = new SolidBrush(Color.FromArgb(241, 245, 249)))
            using (Pen borderPen = new Pen(Color.FromArgb(203, 213, 225), 1F))
            using (Pen headerLinePen = new Pen(Color.FromArgb(30, 58, 138), 2F))
            {
                // Every position lies within MarginBounds; right-aligned text uses x +
                // contentWidth as its right edge.
                float x = bounds.Left;
                float y = bounds.Top;
                float contentWidth = bounds.Width;

                // 1. Company Header Area
                g.DrawString(settings.CompanyName ?? "", titleFont, primaryBrush, x, y);
                // With Alignment Far and a point origin, the text ends at the given x instead of
                // starting there.
                StringFormat rightAlign = new StringFormat { Alignment = StringAlignment.Far };
                g.DrawString("INVOICE", titleFont, darkBrush, x + contentWidth, y, rightAlign);
                y += 32;

                g.DrawString(settings.CompanyAddress ?? "", regularFont, grayBrush, x, y);
                g.DrawString($"Invoice #: {inv.InvoiceNumber}", subTitleFont, primaryBrush, x + contentWidth, y, rightAlign);
                y += 20;

                g.DrawString($"Phone: {settings.CompanyPhone}  |  Email: {settings.CompanyEmail}", smallFont, grayBrush, x, y);
                // The status is printed as its text converted to upper case.
                g.DrawString($"Status: {inv.Status.ToString().ToUpperInvariant()}", headerFont, darkBrush, x + contentWidth, y, rightAlign);
                y += 24;

                g.DrawLine(headerLinePen, x, y, x + contentWidth, y);
                y += 14;

                // 2. Bill To & Document Dates
                g.DrawString("BILL TO:", headerFont, primaryBrush, x, y);
                g.DrawString($"Invoice Date: {inv.InvoiceDate:yyyy-MM-dd}", regularFont, darkBrush, x + contentWidth, y, rightAlign);
                y += 18;

                g.DrawString(inv.CustomerName ?? "", headerFont, darkBrush, x, y);
                g.DrawString($"Due Date: {inv.DueDate:yyyy-MM-dd}", regularFont, darkBrush, x + contentWidth, y, rightAlign);
                y += 18;

                // The address is drawn only when a customer is given and its address is not blank;
                // the days-past-due text shares this y either way, so the gap below stays 26.
                if (cust != null && !string.IsNullOrWhiteSpace(cust.BillingAddress))
                {
                    g.DrawString(cust.BillingAddress, regularFont, grayBrush, x, y);
                }
                g.DrawString($"Days Past Due: {inv.DaysPastDue}", regularFont, grayBrush, x + contentWidth, y, rightAlign);
                y += 26;

                // 3. Items Table Headers
                float colSkuX = x;
                // Columns right of the item column are measured back from the right edge, so they
                // keep their place on any paper width. With contentWidth 650, Qty ends at 395, UoM
                // starts at 420, Unit Price ends at 545, Disc% ends at 595 and Line Total ends at
                // 644.
                float colItemX = x + 95;
                float colQtyX = x + contentWidth - 310;
                float colUomX = x + contentWidth - 230;
                float colPriceX = x + contentWidth - 165;
                float colDiscX = x + contentWidth - 90;
                float colTotalX = x + contentWidth;

                // The heading band is 26 high, and its white text sits 4 units below the band's
                // top.
                g.FillRectangle(tableHeaderBrush, x, y, contentWidth, 26);
                g.DrawString("SKU", headerFont, Brushes.White, colSkuX + 6, y + 4);
                g.DrawString("Item / Description", headerFont, Brushes.White, colItemX, y + 4);
                // Right-aligned headings use the same x as the values below them, so headings and
                // figures share a right edge.
                g.DrawString("Qty", headerFont, Brushes.White, colQtyX + 55, y + 4, new StringFormat { Alignment = StringAlignment.Far });
                g.DrawString("UoM", headerFont, Brushes.White, colUomX, y + 4);
                g.DrawString("Unit Price", headerFont, Brushes.White, colPriceX + 60, y + 4, new StringFormat { Alignment = StringAlignment.Far });
                g.DrawString("Disc%", headerFont, Brushes.White, colDiscX + 35, y + 4, new StringFormat { Alignment = StringAlignment.Far });
                g.DrawString("Line Total", headerFont, Brushes.White, colTotalX - 6, y + 4, new StringFormat { Alignment = StringAlignment.Far });
                y += 26;

                // Lines iteration
                int linesPrintedThisPage = 0;
                // The header, bill-to block and headings take 178 units (32, 20, 24, 14, 18, 18,
                // 26, 26), and rows are 28 high. A row is drawn only while y + 34 stays within
                // Bottom - 160. With margins at 100 and 1000 the limit is 840, so rows start at
                // 278, 306 … 782; the row at 810 gives 844 > 840, so 19 rows fit per page.
                while (lineIndex < inv.Lines.Count)
                {
                    // The linesPrintedThisPage check makes each page draw at least one line. A
                    // header that already passes the limit still moves the job forward instead of
                    // returning true with no progress on every page.
                    if (y + 34 > bounds.Bottom - 160 && linesPrintedThisPage > 0)
                    {
                        return true; // Paginate
                    }

                    var line = inv.Lines[lineIndex];
                    // Shading uses the line's index in the whole invoice, not its place on the
                    // page, so the alternating pattern carries on across page breaks.
                    if (lineIndex % 2 == 1)
                        g.FillRectangle(tableRowBrush, x, y, contentWidth, 28);

                    g.DrawString(line.Sku ?? "", regularFont, darkBrush, colSkuX + 6, y + 5);
                    
                    // Item name and description are joined with a dash. Any result over 44
                    // characters is cut to its first 41 plus three dots, so a 50-character text
                    // prints as 44 characters.
                    string combinedDesc = line.ItemName ?? "";
                    if (!string.IsNullOrWhiteSpace(line.Description))
                        combinedDesc += " — " + line.Description;
                    if (combinedDesc.Length > 44)
                        combinedDesc = combinedDesc.Substring(0, 41) + "...";

                    g.DrawString(combinedDesc, regularFont, darkBrush, colItemX, y + 5);
                    // Quantities show two decimals with group separators; prices and totals use
                    // the current culture's currency format.
                    g.DrawString(line.Quantity.ToString("N2"), regularFont, darkBrush, colQtyX + 55, y + 5, new StringFormat { Alignment = StringAlignment.Far });
                    g.DrawString(line.SelectedUom ?? "", regularFont, darkBrush, colUomX, y + 5);
                    g.DrawString(line.UnitPrice.ToString("C2"), regularFont, darkBrush, colPriceX + 60, y + 5, new StringFormat { Alignment = StringAlignment.Far });
                    g.DrawString(line.LineDiscountPercent.ToString("N1") + "%", regularFont, grayBrush, colDiscX + 35, y + 5, new StringFormat { Alignment = StringAlignment.Far });
                    g.DrawString(line.LineTotal.ToString("C2"), headerFont, darkBrush, colTotalX - 6, y + 5, new StringFormat { Alignment = StringAlignment.Far });

                    // Each row is 28 high, and its separator is drawn at the bottom edge after y
                    // has moved.
                    y += 28;
                    g.DrawLine(borderPen, x, y, x + contentWidth, y);
                    lineIndex++;
                    linesPrintedThisPage++;
                }

                // 4. Totals Summary Section
                y += 14;
                // Labels start 240 units left of the right edge, and amounts end 6 units inside
                // it.
                float totalLabelX = x + contentWidth - 240;
                float totalValueX = x + contentWidth - 6;

                // Every amount in this block is read from the invoice as stored; none is
                // recomputed from the lines.
                g.DrawString("Subtotal:", regularFont, darkBrush, totalLabelX, y);
                g.DrawString(inv.Subtotal.ToString("C2"), regularFont, darkBrush, totalValueX, y, new StringFormat { Alignment = StringAlignment.Far });
                y += 20;

                // Each optional row needs its setting turned on. The discount and shipping rows
                // also need a positive amount, while the tax row is shown even when the tax is
                // zero. Each row that is shown moves y down 20.
                if (settings.EnableDiscounts && inv.InvoiceDiscountAmount > 0)
                {
                    g.DrawString("Invoice Discount:", regularFont, darkBrush, totalLabelX, y);
                    g.DrawString("-" + inv.InvoiceDiscountAmount.ToString("C2"), regularFont, darkBrush, totalValueX, y, new StringFormat { Alignment = StringAlignment.Far });
                    y += 20;
                }

                if (settings.EnableTax)
                {
                    // The label comes from settings and the rate from the invoice; for example, a
                    // label of Tax and a rate of 7.5 print as Tax (7.50%):.
                    g.DrawString($"{settings.TaxLabel} ({inv.TaxRatePercent:N2}%):", regularFont, darkBrush, totalLabelX, y);
                    g.DrawString(inv.TaxAmount.ToString("C2"), regularFont, darkBrush, totalValueX, y, new StringFormat { Alignment = StringAlignment.Far });
                    y += 20;
                }

                if (settings.EnableShipping && inv.ShippingAmount > 0)
                {
                    g.DrawString("Shipping & Handling:", regularFont, darkBrush, totalLabelX, y);
                    g.DrawString(inv.ShippingAmount.ToString("C2"), regularFont, darkBrush, totalValueX, y, new StringFormat { Alignment = StringAlignment.Far });
                    y += 20;
                }

                g.DrawLine(headerLinePen, totalLabelX, y, x + contentWidth, y);
                y += 6;

                g.DrawString("Total Invoice:", subTitleFont, darkBrush, totalLabelX, y);
                g.DrawString(inv.TotalAmount.ToString("C2"), subTitleFont, darkBrush, totalValueX, y, new StringFormat { Alignment = StringAlignment.Far });
                y += 22;

                g.DrawString("Amount Paid:", regularFont, grayBrush, totalLabelX, y);
                g.DrawString(inv.AmountPaid.ToString("C2"), regularFont, grayBrush, totalValueX, y, new StringFormat { Alignment = StringAlignment.Far });
                y += 20;

                g.DrawString("Balance Due:", subTitleFont, dangerBrush, totalLabelX, y);
                g.DrawString(inv.BalanceDue.ToString("C2"), subTitleFont, dangerBrush, totalValueX, y, new StringFormat { Alignment = StringAlignment.Far });
                y += 30;

                // Customer Notes & Footer
                if (!string.IsNullOrWhiteSpace(inv.Notes))
                {
                    // The notes are drawn from a point with no layout box, so they do not wrap to
                    // the page width; only line breaks in the text start new lines.
                    g.DrawString("Notes: " + inv.Notes, regularFont, darkBrush, x, y);
                    y += 22;
                }

                // The footer is pinned to the bottom of the margin area rather than following y,
                // and like the totals it appears only on the last page.
                if (!string.IsNullOrWhiteSpace(settings.InvoiceFooterNote))
                {
                    g.DrawLine(borderPen, x, bounds.Bottom - 28, x + contentWidth, bounds.Bottom - 28);
                    g.DrawString(settings.InvoiceFooterNote, smallFont, grayBrush, x, bounds.Bottom - 22);
                }

                // Returning false tells ExecuteNativePrintJob that this was the last page.
                return false;
            }
        });
    }

    /// <summary>
    /// Prints one receipt. An invoice-payment receipt lists the invoices the payment was applied
    /// to, and any other type lists its point-of-sale lines. Both layouts repeat the header on
    /// every page and draw the total and notes only after the last row. A null rec prints nothing.
    /// </summary>
    public static void PrintReceiptNative(Receipt rec, AppSettings settings)
    {
        if (rec == null) return;

        // rowIndex walks either Allocations or PosLines, whichever the receipt type selects, and
        // is reset when printing begins.
        int rowIndex = 0;
        ExecuteNativePrintJob($"Receipt_{rec.ReceiptNumber}", () =>
        {
            rowIndex = 0;
        }, (g, bounds) =>
        {
            using (Font titleFont = new Font("Segoe UI", 18, FontStyle.Bold))
            using (Font subTitleFont = new Font("Segoe UI", 11, FontStyle.Bold))
            using (Font headerFont = new Font("Segoe UI", 9.5F, FontStyle.Bold))
            using (Font regularFont = new Font("Segoe UI", 9.25F, FontStyle.Regular))
            using (Font smallFont = new Font("Segoe UI", 8.5F, FontStyle.Regular))
            using (SolidBrush primaryBrush = new SolidBrush(Color.FromArgb(4, 120, 87)))
            using (SolidBrush darkBrush = new SolidBrush(Color.FromArgb(15, 23, 42)))
            using (SolidBrush grayBrush = new SolidBrush(Color.FromArgb(71, 85, 105)))
            using (SolidBrush tableHeaderBrush = new SolidBrush(Color.FromArgb(4, 120, 87)))
            using (Pen borderPen = new Pen(Color.FromArgb(203, 213, 225), 1F))
            using (Pen headerLinePen = new Pen(Color.FromArgb(4, 120, 87), 2F))
            {
                float x = bounds.Left;
                float y = bounds.Top;
                float contentWidth = bounds.Width;
                StringFormat rightAlign = new StringFormat { Alignment = StringAlignment.Far };

                g.DrawString(settings.CompanyName ?? "", titleFont, primaryBrush, x, y);
                // The title depends only on whether the type is InvoicePayment; every other type
                // is titled as a cash sale.
                g.DrawString(rec.Type == ReceiptType.InvoicePayment ? "PAYMENT RECEIPT" : "CASH SALES RECEIPT (POS)", subTitleFont, darkBrush, x + contentWidth, y + 4, rightAlign);
                y += 32;

                g.DrawString(settings.CompanyAddress ?? "", regularFont, grayBrush, x, y);
                g.DrawString($"Receipt #: {rec.ReceiptNumber}", subTitleFont, primaryBrush, x + contentWidth, y, rightAlign);
                y += 20;

                g.DrawString($"Phone: {settings.CompanyPhone}", smallFont, grayBrush, x, y);
                g.DrawString($"Date: {rec.ReceiptDate:yyyy-MM-dd HH:mm}", regularFont, darkBrush, x + contentWidth, y, rightAlign);
                y += 24;

                g.DrawLine(headerLinePen, x, y, x + contentWidth, y);
                y += 14;

                g.DrawString($"Customer: {rec.CustomerName}", headerFont, darkBrush, x, y);
                // A blank or whitespace reference number prints as N/A.
                g.DrawString($"Payment Method: {rec.PaymentMethod}   |   Ref #: {(string.IsNullOrWhiteSpace(rec.ReferenceNumber) ? "N/A" : rec.ReferenceNumber)}", regularFont, darkBrush, x + contentWidth, y, rightAlign);
                y += 28;

                // Rows start 144 units below the top margin (32, 20, 24, 14, 28 and the 26-high
                // headings). With margins at 100 and 1000, the last row to fit starts at 894,
                // since 894 + 26 = 920 ≤ 936 but 920 + 26 = 946 is not. That gives 26 rows per
                // page.
                if (rec.Type == ReceiptType.InvoicePayment)
                {
                    g.FillRectangle(tableHeaderBrush, x, y, contentWidth, 26);
                    g.DrawString("Applied to Invoice #", headerFont, Brushes.White, x + 8, y + 4);
                    g.DrawString("Amount Applied", headerFont, Brushes.White, x + contentWidth - 8, y + 4, rightAlign);
                    y += 26;

                    // Rows stop once the next 26-high row would leave less than the 64 units the
                    // total and notes need; the rest follow on the next page under the same headings.
                    while (rowIndex < rec.Allocations.Count)
                    {
                        if (y + 26 > bounds.Bottom - 64) return true; // Paginate
                        var alloc = rec.Allocations[rowIndex];
                        g.DrawString(alloc.InvoiceNumber ?? "", regularFont, darkBrush, x + 8, y + 5);
                        g.DrawString(alloc.AppliedAmount.ToString("C2"), headerFont, darkBrush, x + contentWidth - 8, y + 5, rightAlign);
                        y += 26;
                        g.DrawLine(borderPen, x, y, x + contentWidth, y);
                        rowIndex++;
                    }
                }
                else
                {
                    // The POS table has no discount column; Qty / Weight ends 220 units from the
                    // right edge, and UoM starts 30 units to its right.
                    g.FillRectangle(tableHeaderBrush, x, y, contentWidth, 26);
                    g.DrawString("SKU", headerFont, Brushes.White, x + 6, y + 4);
                    g.DrawString("Item", headerFont, Brushes.White, x + 110, y + 4);
                    g.DrawString("Qty / Weight", headerFont, Brushes.White, x + contentWidth - 220, y + 4, rightAlign);
                    g.DrawString("UoM", headerFont, Brushes.White, x + contentWidth - 190, y + 4);
                    g.DrawString("Unit Price", headerFont, Brushes.White, x + contentWidth - 90, y + 4, rightAlign);
                    g.DrawString("Line Total", headerFont, Brushes.White, x + contentWidth - 6, y + 4, rightAlign);
                    y += 26;

                    while (rowIndex < rec.PosLines.Count)
                    {
                        // POS lines use the same 26-unit row height and 64-unit reserve as the
                        // allocation table.
                        if (y + 26 > bounds.Bottom - 64) return true; // Paginate
                        var line = rec.PosLines[rowIndex];
                        g.DrawString(line.Sku ?? "", regularFont, darkBrush, x + 6, y + 5);
                        g.DrawString(line.ItemName ?? "", regularFont, darkBrush, x + 110, y + 5);
                        g.DrawString(line.Quantity.ToString("N2"), regularFont, darkBrush, x + contentWidth - 220, y + 5, rightAlign);
                        g.DrawString(line.SelectedUom ?? "", regularFont, darkBrush, x + contentWidth - 190, y + 5);
                        g.DrawString(line.UnitPrice.ToString("C2"), regularFont, darkBrush, x + contentWidth - 90, y + 5, rightAlign);
                        g.DrawString(line.LineTotal.ToString("C2"), headerFont, darkBrush, x + contentWidth - 6, y + 5, rightAlign);
                        y += 26;
                        g.DrawLine(borderPen, x, y, x + contentWidth, y);
                        rowIndex++;
                    }
                }

                y += 18;
                // The total is right-aligned 18 units under the last row, so it prints on the
                // final page only.
                g.DrawString($"Total Paid: {rec.TotalAmount:C2}", subTitleFont, primaryBrush, x + contentWidth - 6, y, rightAlign);
                y += 28;

                // Non-blank notes go 28 units below the total; they are drawn from a point and are
                // not wrapped.
                if (!string.IsNullOrWhiteSpace(rec.Notes))
                {
                    g.DrawString("Notes: " + rec.Notes, regularFont, grayBrush, x, y);
                }

                return false;
            }
        });
    }

    /// <summary>
    /// Prints an accounts-receivable report for the given invoices: an aging summary per customer,
    /// followed by one detail row per invoice. The page heading repeats on every page and shows the
    /// invoice count and total balance over the whole list.
    /// </summary>
    public static void PrintPendingPaymentsReportNative(List<Invoice> openInvoices, AppSettings settings)
    {
        // Replacing null with an empty list lets the counts, sums and loops below run without null
        // checks, producing a report with zero totals.
        if (openInvoices == null) openInvoices = new List<Invoice>();

        // summaryIndex and detailIndex track progress through the two tables across pages, and
        // summaryPrinted ends the summary once its last row is drawn. All are reset when a job
        // begins.
        int summaryIndex = 0;
        int detailIndex = 0;
        bool summaryPrinted = false;
        ExecuteNativePrintJob("Pending_Payments_AR_Aging_Report", () =>
        {
            summaryIndex = 0;
            detailIndex = 0;
            summaryPrinted = false;
        }, (g, bounds) =>
        {
            using (Font titleFont = new Font("Segoe UI", 15, FontStyle.Bold))
            using (Font subTitleFont = new Font("Segoe UI", 10.5F, FontStyle.Bold))
            using (Font headerFont = new Font("Segoe UI", 8.75F, FontStyle.Bold))
            using (Font regularFont = new Font("Segoe UI", 8.5F, FontStyle.Regular))
            using (SolidBrush darkBrush = new SolidBrush(Color.FromArgb(15, 23, 42)))
            using (SolidBrush tableHeaderBrush = new SolidBrush(Color.FromArgb(30, 41, 59)))
            using (Pen borderPen = new Pen(Color.FromArgb(203, 213, 225), 1F))
            {
                float x = bounds.Left;
                float y = bounds.Top;
                float width = bounds.Width;
                StringFormat rightAlign = new StringFormat { Alignment = StringAlignment.Far };

                // A null company name interpolates as empty text, leaving only the dash and the
                // report title.
                g.DrawString($"{settings.CompanyName} — Customer Pending Payments & A/R Aging Report", titleFont, darkBrush, x, y);
                y += 26;

                // The count and sum cover the whole list, not just the rows on this page, and the
                // time is read again for each page.
                g.DrawString($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}   |   Open Invoices: {openInvoices.Count}   |   Total Pending: {openInvoices.Sum(i => i.BalanceDue):C2}", headerFont, darkBrush, x, y);
                y += 24;

                // The summary continues until its last customer is drawn; later pages start
                // directly with the detail table.
                if (!summaryPrinted)
                {
                    g.DrawString("1. A/R Aging Summary by Customer", subTitleFont, darkBrush, x, y);
                    y += 20;

                    g.FillRectangle(tableHeaderBrush, x, y, width, 24);
                    g.DrawString("Customer", headerFont, Brushes.White, x + 6, y + 4);
                    g.DrawString("Current", headerFont, Brushes.White, x + width - 380, y + 4, rightAlign);
                    g.DrawString("1-30 Days", headerFont, Brushes.White, x + width - 290, y + 4, rightAlign);
                    g.DrawString("31-60 Days", headerFont, Brushes.White, x + width - 200, y + 4, rightAlign);
                    g.DrawString("61-90 Days", headerFont, Brushes.White, x + width - 110, y + 4, rightAlign);
                    g.DrawString("90+ / Total", headerFont, Brushes.White, x + width - 6, y + 4, rightAlign);
                    y += 24;

                    // Customers are ranked by total balance, largest first, and the groups are
                    // rebuilt on every page. Skip(summaryIndex) lands on the right customer
                    // because GroupBy keeps first-appearance order and OrderByDescending is a
                    // stable sort, so an unchanged list yields the same order each time.
                    var grouped = openInvoices.GroupBy(i => i.CustomerName).OrderByDescending(grp => grp.Sum(item => item.BalanceDue));

                    foreach (var group in grouped.Skip(summaryIndex))
                    {
                        // A row that would pass the bottom margin moves, with the rest, to the
                        // next page, which draws the summary headings again.
                        if (y + 24 > bounds.Bottom) return true; // Paginate

                        // Buckets follow DaysPastDue: 0 is current, then 1–30, 31–60 and 61–90.
                        // The last column is the customer's whole balance, so balances over 90
                        // days, or any value outside 0–90, count only there. For example, an
                        // invoice 45 days past due with a balance of 200 adds 200 to 31-60 Days
                        // and to the total.
                        decimal current = group.Where(i => i.DaysPastDue == 0).Sum(i => i.BalanceDue);
                        decimal days1To30 = group.Where(i => i.DaysPastDue >= 1 && i.DaysPastDue <= 30).Sum(i => i.BalanceDue);
                        decimal days31To60 = group.Where(i => i.DaysPastDue >= 31 && i.DaysPastDue <= 60).Sum(i => i.BalanceDue);
                        decimal days61To90 = group.Where(i => i.DaysPastDue >= 61 && i.DaysPastDue <= 90).Sum(i => i.BalanceDue);
                        decimal totalPending = group.Sum(i => i.BalanceDue);

                        // GroupBy accepts a null key, so invoices without a customer name form one
                        // group that prints with an empty name.
                        g.DrawString(group.Key ?? "", headerFont, darkBrush, x + 6, y + 4);
                        g.DrawString(current.ToString("C2"), regularFont, darkBrush, x + width - 380, y + 4, rightAlign);
                        g.DrawString(days1To30.ToString("C2"), regularFont, darkBrush, x + width - 290, y + 4, rightAlign);
                        g.DrawString(days31To60.ToString("C2"), regularFont, darkBrush, x + width - 200, y + 4, rightAlign);
                        g.DrawString(days61To90.ToString("C2"), regularFont, darkBrush, x + width - 110, y + 4, rightAlign);
                        g.DrawString(totalPending.ToString("C2"), headerFont, darkBrush, x + width - 6, y + 4, rightAlign);

                        // Rows advance 22, while the fit check above tests a full 24 units.
                        y += 22;
                        g.DrawLine(borderPen, x, y, x + width, y);
                        summaryIndex++;
                    }

                    // This line is reached only when the loop runs out of groups, so the summary
                    // is never drawn again; the detail table starts 18 units below it on the same
                    // page.
                    summaryPrinted = true;
                    y += 18;
                }

                // The detail heading and column titles are drawn on every page, including pages
                // that begin with them.
                g.DrawString("2. Detailed Open & Partially Paid Invoices", subTitleFont, darkBrush, x, y);
                y += 20;

                g.FillRectangle(tableHeaderBrush, x, y, width, 24);
                g.DrawString("Invoice #", headerFont, Brushes.White, x + 6, y + 4);
                g.DrawString("Customer", headerFont, Brushes.White, x + 95, y + 4);
                g.DrawString("Due Date", headerFont, Brushes.White, x + width - 310, y + 4);
                g.DrawString("Aging", headerFont, Brushes.White, x + width - 220, y + 4);
                g.DrawString("Total", headerFont, Brushes.White, x + width - 95, y + 4, rightAlign);
                g.DrawString("Pending", headerFont, Brushes.White, x + width - 6, y + 4, rightAlign);
                y += 24;

                // Detail rows keep the list's own order, not the summary's ranking. They paginate
                // against the bottom margin alone, since nothing is drawn after this table.
                while (detailIndex < openInvoices.Count)
                {
                    if (y + 24 > bounds.Bottom)
                    {
                        return true; // Paginate
                    }

                    var inv = openInvoices[detailIndex];
                    g.DrawString(inv.InvoiceNumber ?? "", headerFont, darkBrush, x + 6, y + 4);
                    g.DrawString(inv.CustomerName ?? "", regularFont, darkBrush, x + 95, y + 4);
                    g.DrawString(inv.DueDate.ToString("yyyy-MM-dd"), regularFont, darkBrush, x + width - 310, y + 4);
                    // AgingBucket is printed as the invoice supplies it, whereas the summary's
                    // buckets are computed here from DaysPastDue.
                    g.DrawString(inv.AgingBucket, regularFont, darkBrush, x + width - 220, y + 4);
                    g.DrawString(inv.TotalAmount.ToString("C2"), regularFont, darkBrush, x + width - 95, y + 4, rightAlign);
                    g.DrawString(inv.BalanceDue.ToString("C2"), headerFont, darkBrush, x + width - 6, y + 4, rightAlign);

                    y += 22;
                    g.DrawLine(borderPen, x, y, x + width, y);
                    detailIndex++;
                }

                return false;
            }
        });
    }

    /// <summary>
    /// Prints the contents of a DataGridView as a plain table with equal-width columns, repeating
    /// the title, subtitle and column headings on every page. A null grid prints nothing. The
    /// report title also becomes the print job's document name, with spaces turned into
    /// underscores.
    /// </summary>
    public static void PrintDataGridReportNative(string reportTitle, string subtitle, DataGridView grid, AppSettings settings)
    {
        if (grid == null) return;

        int rowIndex = 0;
        // Visible columns are collected once, before printing, in the order the Columns collection
        // enumerates them. That order follows each column's Index rather than its on-screen
        // DisplayIndex, and visibility changes made later do not affect this job.
        List<DataGridViewColumn> visibleCols = new List<DataGridViewColumn>();
        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (col.Visible) visibleCols.Add(col);
        }

        ExecuteNativePrintJob(reportTitle.Replace(" ", "_"), () =>
        {
            rowIndex = 0;
        }, (g, bounds) =>
        {
            using (Font titleFont = new Font("Segoe UI", 14, FontStyle.Bold))
            using (Font subtitleFont = new Font("Segoe UI", 9F, FontStyle.Regular))
            using (Font headerFont = new Font("Segoe UI", 8.5F, FontStyle.Bold))
            using (Font regularFont = new Font("Segoe UI", 8.25F, FontStyle.Regular))
            using (SolidBrush darkBrush = new SolidBrush(Color.FromArgb(15, 23, 42)))
            using (SolidBrush grayBrush = new SolidBrush(Color.FromArgb(71, 85, 105)))
            using (SolidBrush rowAltBrush = new SolidBrush(Color.FromArgb(241, 245, 249)))
            using (Pen borderPen = new Pen(Color.FromArgb(203, 213, 225), 1F))
            using (Pen headerLinePen = new Pen(Color.FromArgb(15, 23, 42), 1.5F))
            {
                float x = bounds.Left;
                float y = bounds.Top;
                float width = bounds.Width;

                g.DrawString($"{settings.CompanyName} — {reportTitle}", titleFont, darkBrush, x, y);
                y += 26;

                g.DrawString($"{subtitle}   |   Printed: {DateTime.Now:yyyy-MM-dd HH:mm}", subtitleFont, grayBrush, x, y);
                y += 22;

                g.DrawLine(headerLinePen, x, y, x + width, y);
                y += 8;

                // With no visible columns, only the title block is printed and the job ends after
                // one page.
                if (visibleCols.Count == 0) return false;

                // Every column gets the same width: for example, 650 across 5 columns gives 130
                // each, and text boxes 122 wide after a 4-unit inset on each side.
                float colWidth = width / visibleCols.Count;

                g.FillRectangle(rowAltBrush, x, y, width, 24);
                g.DrawLine(borderPen, x, y, x + width, y);

                for (int c = 0; c < visibleCols.Count; c++)
                {
                    float colX = x + (c * colWidth);
                    // With a layout rectangle, GDI+ wraps text inside it and clips whatever passes
                    // its 18-unit height, so long headers and values show only their first line.
                    g.DrawString(visibleCols[c].HeaderText ?? "", headerFont, darkBrush, new RectangleF(colX + 4, y + 4, colWidth - 8, 18));
                }
                y += 24;
                g.DrawLine(headerLinePen, x, y, x + width, y);

                // Rows.Count includes every row the grid holds, including the empty new-row entry
                // when the grid allows adding rows; that row's null values print as blank cells.
                while (rowIndex < grid.Rows.Count)
                {
                    if (y + 24 > bounds.Bottom)
                    {
                        return true; // Paginate
                    }

                    var row = grid.Rows[rowIndex];

                    for (int c = 0; c < visibleCols.Count; c++)
                    {
                        float colX = x + (c * colWidth);
                        // Cells are looked up by the column's Index because visibleCols skips
                        // hidden columns, so c is not a cell position.
                        var cell = row.Cells[visibleCols[c].Index];
                        // The stored Value is printed through ToString rather than the grid's
                        // formatted display text, and null prints as empty.
                        string cellText = cell.Value?.ToString() ?? "";
                        g.DrawString(cellText, regularFont, darkBrush, new RectangleF(colX + 4, y + 4, colWidth - 8, 18));
                    }

                    y += 22;
                    g.DrawLine(borderPen, x, y, x + width, y);
                    rowIndex++;
                }

                return false;
            }
        });
    }

    /// <summary>
    /// Runs one print job: it shows the print dialog and, if the user confirms, prints on the
    /// calling thread, blocking until done. onBeginPrint fires once before the first page, and
    /// onPrintPage once per page until it returns false. Exceptions thrown while printing are
    /// caught and shown in a message box, so the method returns normally either way.
    /// </summary>
    private static void ExecuteNativePrintJob(string documentName, Action onBeginPrint, Func<Graphics, Rectangle, bool> onPrintPage)
    {
        using (PrintDocument pd = new PrintDocument
        {
            DocumentName = documentName
        })
        {
            // The null-conditional call lets a caller pass no reset action.
            pd.BeginPrint += (s, e) => onBeginPrint?.Invoke();

            pd.PrintPage += (s, e) =>
            {
                // Antialiasing smooths lines and rectangles; text rendering has its own separate
                // setting.
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // MarginBounds is the page minus its margins, in the Graphics' default units of
                // hundredths of an inch. With 1-inch margins on Letter paper it is 650 wide and
                // 900 high.
                // Returning true makes the framework call PrintPage again with the same closures,
                // so each callback continues from the index where it stopped instead of starting
                // over.
                e.HasMorePages = onPrintPage(e.Graphics, e.MarginBounds);
            };

            // With AllowSomePages off the user cannot pick a page range. The captured counters can
            // only be drawn front to back, page after page.
            using (PrintDialog printDialog = new PrintDialog
            {
                Document = pd,
                UseEXDialog = true,
                AllowSomePages = false
            })
            {
                // Any result other than OK, such as Cancel, returns without printing.
                if (printDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        pd.Print();
                    }
                    catch (Exception ex)
                    {
                        // Only the exception's message is shown; the job stops there and the
                        // method returns.
                        MessageBox.Show("Printing failed: " + ex.Message, "Print Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
    }
}
