/*
 * Supplies shared building blocks for the main window and its keyboard handling. These are a
 * button factory that styles each button from the start of its caption, a read-only grid factory,
 * a right-click handler that selects the row under the pointer, a clamped setter for numeric
 * inputs, and an id/text pair for combo boxes. F5, Ctrl+N and Ctrl+P are routed to actions chosen
 * by the index of the selected main tab. On closing, the form compacts the database snapshot when
 * PendingWalFrames is above zero.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickLedger
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The prefixes are tested in order and the first match wins, ignoring case. Save &amp;
        /// Print gets the green style because Save is checked before Print, Remove Line gets red,
        /// Auto-Fill gets blue, and any other caption falls to slate gray. Only the slate style
        /// uses a regular font weight.
        /// </summary>
        private static Button CreateActionButton(string text, Point location, Size size, Color requestedColor)
        {
            Color stripColor;
            Color backColor;
            Color foreColor;
            Color borderColor;
            bool isBold = false;

            // Category-based styles chosen from the button caption
            if (text.StartsWith("Create", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("Save", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("Complete", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("Show Report", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("+ Add", StringComparison.OrdinalIgnoreCase))
            {
                stripColor = Color.FromArgb(16, 185, 129); // Emerald Green action bar
                backColor = Color.FromArgb(236, 253, 245);
                foreColor = Color.FromArgb(6, 78, 59);
                borderColor = Color.FromArgb(167, 243, 208);
                isBold = true;
            }
            else if (text.StartsWith("Delete", StringComparison.OrdinalIgnoreCase) ||
                     text.StartsWith("Remove", StringComparison.OrdinalIgnoreCase))
            {
                stripColor = Color.FromArgb(225, 29, 72); // Rose Red destructive alert bar
                backColor = Color.FromArgb(255, 241, 242);
                foreColor = Color.FromArgb(136, 19, 55);
                borderColor = Color.FromArgb(254, 205, 211);
                isBold = true;
            }
            else if (text.StartsWith("Print", StringComparison.OrdinalIgnoreCase) ||
                     text.StartsWith("Load", StringComparison.OrdinalIgnoreCase) ||
                     text.StartsWith("Export", StringComparison.OrdinalIgnoreCase) ||
                     text.StartsWith("Auto-", StringComparison.OrdinalIgnoreCase) ||
                     text.StartsWith("Compact", StringComparison.OrdinalIgnoreCase))
            {
                stripColor = Color.FromArgb(37, 99, 235); // Blue utility action bar
                backColor = Color.FromArgb(239, 246, 255);
                foreColor = Color.FromArgb(30, 58, 138);
                borderColor = Color.FromArgb(191, 219, 254);
                isBold = true;
            }
            else
            {
                stripColor = Color.FromArgb(100, 116, 139); // Slate gray standard utility bar
                backColor = Color.FromArgb(248, 250, 252);
                foreColor = Color.FromArgb(30, 41, 59);
                borderColor = Color.FromArgb(203, 213, 225);
            }

            // The left padding of 6 keeps the caption clear of the 5-pixel accent strip painted
            // from x = 1.
            var btn = new Button
            {
                Text = text,
                Location = location,
                Size = size,
                BackColor = backColor,
                ForeColor = foreColor,
                Font = new Font("Segoe UI Semibold", 9.0F, isBold ? FontStyle.Bold : FontStyle.Regular),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Padding = new Padding(6, 0, 0, 0)
            };
            btn.FlatAppearance.BorderColor = borderColor;
            btn.FlatAppearance.BorderSize = 1;

            // Left accent strip in the category color
            btn.Paint += (s, e) =>
            {
                // The handler captures this button's own stripColor and repaints the strip on
                // every Paint, creating and disposing a brush each time.
                using (var stripBrush = new SolidBrush(stripColor))
                {
                    // Starting at 1,1 with a height 2 pixels short of the button keeps the strip
                    // inside the 1-pixel border.
                    e.Graphics.FillRectangle(stripBrush, 1, 1, 5, btn.Height - 2);
                }
            };

            return btn;
        }

        /// <summary>
        /// Right-clicking a data row selects that row before the context menu opens, so menu
        /// commands act on the clicked row rather than the previous selection. Clicks on the header
        /// row (index -1) leave the selection alone.
        /// </summary>
        private static void AttachRightClickContextMenu(DataGridView grid, ContextMenuStrip menu)
        {
            grid.ContextMenuStrip = menu;
            grid.CellMouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.RowIndex < grid.Rows.Count)
                {
                    grid.ClearSelection();
                    grid.Rows[e.RowIndex].Selected = true;
                    // CurrentCell cannot be set to a cell in a hidden column, so the loop takes
                    // the first visible one. If no column is visible, the current cell is left
                    // unchanged.
                    foreach (DataGridViewColumn col in grid.Columns)
                    {
                        if (col.Visible)
                        {
                            grid.CurrentCell = grid.Rows[e.RowIndex].Cells[col.Index];
                            break;
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Returns a read-only grid with single, full-row selection whose columns fill its width.
        /// EnableHeadersVisualStyles is off so the custom header colors take effect, and the header
        /// selection colors match the normal ones so headers never look highlighted.
        /// </summary>
        private static DataGridView CreateStandardGrid(Point location, Size size)
        {
            return new DataGridView
            {
                Location = location,
                Size = size,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = Color.FromArgb(226, 232, 240),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                Font = new Font("Segoe UI", 9.0F),
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
                ColumnHeadersDefaultCellStyle =
                {
                    BackColor = Color.FromArgb(248, 250, 252),
                    ForeColor = Color.FromArgb(15, 23, 42),
                    SelectionBackColor = Color.FromArgb(248, 250, 252),
                    SelectionForeColor = Color.FromArgb(15, 23, 42),
                    Font = new Font("Segoe UI Semibold", 9.0F, FontStyle.Bold)
                },
                DefaultCellStyle =
                {
                    SelectionBackColor = Color.FromArgb(226, 232, 240),
                    SelectionForeColor = Color.FromArgb(15, 23, 42)
                },
                EnableHeadersVisualStyles = false,
                AlternatingRowsDefaultCellStyle = { BackColor = Color.FromArgb(252, 252, 253) }
            };
        }

        /// <summary>
        /// Clamps the value to the control's range before assigning it, because NumericUpDown.Value
        /// throws when given a value outside Minimum and Maximum. With a range of 0 to 100, 150
        /// sets 100 and -5 sets 0. A null control is ignored.
        /// </summary>
        private static void SetNumericValueSafe(NumericUpDown ctrl, decimal val)
        {
            if (ctrl == null) return;
            if (val < ctrl.Minimum) { ctrl.Value = ctrl.Minimum; }
            else if (val > ctrl.Maximum) { ctrl.Value = ctrl.Maximum; }
            else { ctrl.Value = val; }
        }

        /// <summary>
        /// The tab index decides the action: Ctrl+N resets the form on tabs 0, 2 and 3, Ctrl+P
        /// prints from tabs 0, 1, 4 and 5, and other tabs do nothing. Reordering the tabs means
        /// updating these numbers.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.F5)
            {
                e.Handled = true;
                // F5 refreshes every view, whatever tab is selected.
                RefreshAllViews();
            }
            else if (e.Control && e.KeyCode == Keys.N)
            {
                e.Handled = true;
                if (_mainTabs.SelectedIndex == 0) ResetInvoiceBuilder();
                else if (_mainTabs.SelectedIndex == 2) ResetInventoryForm();
                else if (_mainTabs.SelectedIndex == 3) ResetCustomerForm();
            }
            else if (e.Control && e.KeyCode == Keys.P)
            {
                e.Handled = true;
                if (_mainTabs.SelectedIndex == 0) OnPrintSelectedInvoiceClicked(this, EventArgs.Empty);
                else if (_mainTabs.SelectedIndex == 1) OnPrintSelectedReceiptClicked(this, EventArgs.Empty);
                else if (_mainTabs.SelectedIndex == 4) PrintableDocumentGenerator.PrintPendingPaymentsReportNative(GetFilteredOpenInvoices(), _db.Settings);
                else if (_mainTabs.SelectedIndex == 5) OnPrintActiveReportClicked(this, EventArgs.Empty);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                // Any exception thrown by compaction is discarded, so base.OnFormClosing is still
                // reached.
                if (_db.PendingWalFrames > 0) _db.CompactSnapshot();
            }
            catch { }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// ToString returns Text, so a ComboBox without a DisplayMember shows the text while the Id
        /// stays available from the selected item.
        /// </summary>
        private sealed class ComboItem
        {
            public string Id { get; }
            public string Text { get; }
            public ComboItem(string id, string text) { Id = id; Text = text; }
            public override string ToString() => Text;
        }
    }
}
