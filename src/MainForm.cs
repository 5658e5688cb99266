/*
 * Builds the main window: a fixed-height KPI banner docked to the top and a left-aligned,
 * owner-drawn tab control that fills the rest, with seven pages supplied by the Build…Tab methods.
 * The constructor opens the QuickLedgerIndexedDb store first, then builds the banner, then the
 * tabs, and only then calls ApplySettingsToInvoiceControls and RefreshAllViews. The banner badges
 * and the aging dropdown are shortcuts into other pages: clicking one selects a tab by its
 * position and, for the receivables badges, also sets the bucket index on _arBucketFilterCombo.
 * Tab painting depends on that same page order, because OnMainTabsDrawItem takes each tab's
 * colours from GetTabFunctionalPalette by index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace QuickLedger
{
    /// <summary>
    /// Primary application interface.
    /// Hosts multi-line invoicing, cash receipts and point-of-sale entry, inventory with
    /// units of measure, customers, receivables aging and payment reports, and settings.
    /// </summary>
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Created once in the constructor from a folder under the executable's base directory, and
        /// never reassigned because the field is readonly.
        /// </summary>
        private readonly QuickLedgerIndexedDb _db;
        /// <summary>
        /// The order of pages in this control matters: the banner handlers jump to index 4 (the
        /// pending payments report) and index 2 (inventory), and the tab painter picks colours by
        /// index.
        /// </summary>
        private readonly TabControl _mainTabs;

        // Dynamic KPI Dashboard Realtime summary labels
        private Label _kpiOpenArLabel;
        /// <summary>
        /// Each of these three badges, when clicked, switches to tab 4 and sets the receivables
        /// bucket filter to a fixed index (2, 3 and 5 in turn).
        /// </summary>
        private Label _kpiPastDue30Label;
        private Label _kpiPastDue60Label;
        private Label _kpiPastDue90PlusLabel;
        /// <summary>
        /// A non-zero selection here is copied onto the receivables bucket filter; the handler does
        /// not change the selected tab.
        /// </summary>
        private ComboBox _kpiAgingDropdown;
        /// <summary>
        /// Clicking this badge only switches to tab 2 and sets no filter.
        /// </summary>
        private Label _kpiLowStockLabel;

        // Invoices Multi-Line Entry Form Controls
        private ComboBox _invCustomerCombo;
        private DateTimePicker _invDatePicker;
        private DateTimePicker _invDueDatePicker;
        private ComboBox _invStatusCombo;
        private TextBox _invNotesText;
        private ComboBox _invSearchableItemCombo;
        private TextBox _invLineDescText;
        private NumericUpDown _invLineQtyNum;
        private ComboBox _invLineUomCombo;
        private NumericUpDown _invLinePriceNum;
        private NumericUpDown _invLineDiscPercentNum;
        private CheckBox _invLineTaxableCheck;
        private Label _invConversionHintLabel;
        private DataGridView _invLinesGrid;
        private string _editingInvoiceId;

        // Advanced Separated Invoice Controls
        private Panel _invDiscountPanel;
        private ComboBox _invDiscountModeCombo;
        private NumericUpDown _invDiscountValNum;
        
        private Panel _invTaxPanel;
        private NumericUpDown _invTaxRateNum;
        
        private Panel _invShippingPanel;
        private NumericUpDown _invShippingNum;

        private Label _invTotalsSummaryLabel;
        private GroupBox _invEditorGroup;
        private Button _saveInvBtn;
        private TextBox _invHistorySearchBox;
        private ComboBox _invHistoryStatusFilterCombo;
        private DataGridView _allInvoicesGrid;

        /// <summary>
        /// Starts as an empty list instead of null, so code that reads it gets an empty sequence
        /// before any line has been added.
        /// </summary>
        private List<DocumentLineItem> _currentInvoiceLines = new List<DocumentLineItem>();
        private bool _suppressItemSearchTextChanged = false;

        // Cash Receipts & POS Receipt Mode Tab Controls
        private RadioButton _recModeInvoicePaymentRadio;
        private RadioButton _recModeDirectPosRadio;
        private ComboBox _recCustomerCombo;
        private ComboBox _recMethodCombo;
        private TextBox _recRefText;
        private TextBox _recNotesText;

        // Mode A: Pay Against Open Invoices
        private Panel _recInvoicePayPanel;
        private DataGridView _recOpenInvoicesGrid;
        private NumericUpDown _recLumpSumNum;

        // Mode B: Direct Point of Sale Cash Sale Components
        private Panel _recPosSalePanel;
        private ComboBox _posSearchableItemCombo;
        private NumericUpDown _posQtyNum;
        private ComboBox _posUomCombo;
        private NumericUpDown _posPriceNum;
        private DataGridView _posLinesGrid;
        /// <summary>
        /// Starts as an empty list for the same reason as _currentInvoiceLines: no line has to be
        /// added before it can be read.
        /// </summary>
        private List<DocumentLineItem> _currentPosLines = new List<DocumentLineItem>();
        private bool _suppressPosSearchTextChanged = false;
        private Label _posTotalLabel;

        private TextBox _recHistorySearchBox;
        private ComboBox _recHistoryTypeFilterCombo;
        private DataGridView _allReceiptsGrid;

        // Inventory Tab Controls
        private TextBox _itemSearchBox;
        private DataGridView _inventoryGrid;
        private string _editingItemId;
        private TextBox _itemSkuText;
        private TextBox _itemNameText;
        private TextBox _itemCategoryText;
        private TextBox _itemDescText;
        private ComboBox _itemMeasureCatCombo;
        private ComboBox _itemBaseUomCombo;
        private NumericUpDown _itemCostNum;
        private NumericUpDown _itemPriceNum;
        private NumericUpDown _itemStockNum;
        private NumericUpDown _itemReorderNum;
        private CheckBox _itemTaxableCheck;

        // Customers Tab Controls
        private TextBox _custSearchBox;
        private DataGridView _customersGrid;
        private string _editingCustomerId;
        private TextBox _custCodeText;
        private TextBox _custNameText;
        private TextBox _custContactText;
        private TextBox _custPhoneText;
        private TextBox _custEmailText;
        private TextBox _custBillingText;
        private TextBox _custShippingText;
        private NumericUpDown _custTermsNum;
        private NumericUpDown _custCreditLimitNum;
        private CheckBox _custTaxExemptCheck;

        // A/R Open Invoice Reporting Workspace Controls
        private ComboBox _arCustomerFilterCombo;
        private ComboBox _arBucketFilterCombo;
        private DataGridView _arCustomerSummaryGrid;
        private DataGridView _arOpenInvoicesDetailGrid;
        private Label _arReportBannerLabel;

        // Payment & Credit Reports Tab Controls
        private DataGridView _repCustomersGrid;
        private ComboBox _repTypeCombo;
        private CheckBox _repAllDatesCheck;
        private DateTimePicker _repFromDatePicker;
        private DateTimePicker _repToDatePicker;
        private Label _repSummaryLabel;
        private DataGridView _repGrid;

        // Settings Controls
        private TextBox _setCompanyNameText;
        private TextBox _setCompanyAddrText;
        private TextBox _setCompanyPhoneText;
        private TextBox _setCompanyEmailText;
        private TextBox _setFooterNoteText;
        private CheckBox _setEnableTaxCheck;
        private TextBox _setTaxLabelText;
        private NumericUpDown _setDefaultTaxRateNum;
        private CheckBox _setTaxShippingCheck;
        private CheckBox _setEnableDiscountCheck;
        private CheckBox _setEnableLineDiscountCheck;
        private ComboBox _setDefaultDiscountModeCombo;
        private CheckBox _setEnableShippingCheck;
        private NumericUpDown _setDefaultShippingNum;
        private CheckBox _setPreventNegStockCheck;
        private Label _setDatabaseStatusLabel;

        /// <summary>
        /// Order matters: the store is opened before anything else, the banner is built before the
        /// tab pages, and settings and the first refresh run only after every page has been added.
        /// </summary>
        public MainForm()
        {
            // Embedded Store Path: Living alongside compiled assemblies within the executable environment
            string embeddedDbPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuickLedgerData");
            // The path comes from AppDomain.CurrentDomain.BaseDirectory, so the data folder
            // follows the executable's location and not the process's current working directory.
            _db = new QuickLedgerIndexedDb(embeddedDbPath, "YOUR-DATABASE-KEY");

            this.Text = "ClearLedger";
            this.Size = new Size(1580, 900);
            this.MinimumSize = new Size(1360, 760);
            this.StartPosition = FormStartPosition.CenterScreen;
            // KeyPreview makes the form receive key events before the focused child control does.
            this.KeyPreview = true;
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            this.BackColor = Color.FromArgb(250, 250, 250);

            // Executive KPI Dashboard Banner
            Panel kpiBanner = BuildTopKpiBanner();
            // Added first, so it sits at index 0 of Controls until the host panel is brought to
            // the front further down.
            this.Controls.Add(kpiBanner);

            // Standard Multi-Tab Navigation Engine
            _mainTabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Alignment = TabAlignment.Left,
                SizeMode = TabSizeMode.Fixed,
                ItemSize = new Size(48, 210),
                DrawMode = TabDrawMode.OwnerDrawFixed,
                Font = new Font("Segoe UI Semibold", 9.75f, FontStyle.Regular)
            };

            // Wire native owner-drawn painter routine
            _mainTabs.DrawItem += OnMainTabsDrawItem;

            // These seven Add calls fix the tab indices 0 to 6; moving one shifts the targets of
            // the banner click handlers and the colour groups in GetTabFunctionalPalette.
            _mainTabs.TabPages.Add(BuildInvoicingTab());
            _mainTabs.TabPages.Add(BuildReceiptsTab());
            _mainTabs.TabPages.Add(BuildInventoryTab());
            _mainTabs.TabPages.Add(BuildCustomersTab());
            _mainTabs.TabPages.Add(BuildPendingPaymentsReportTab());
            _mainTabs.TabPages.Add(BuildReportsTab());
            _mainTabs.TabPages.Add(BuildSettingsTab());

            Panel tabContainerHost = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 6, 10, 10)
            };
            // The host panel's padding keeps the tab control 10 pixels from the sides and bottom
            // and 6 pixels below the banner.
            tabContainerHost.Controls.Add(_mainTabs);
            this.Controls.Add(tabContainerHost);
            // WinForms docks controls from the back of the z-order forward, so bringing the Fill
            // host to the front makes the Top banner dock first and leaves the host only the space
            // below it; without this the host would fill the whole form and be covered by the
            // banner.
            tabContainerHost.BringToFront();

            // Both calls run only after the banner and every tab page have been built.
            ApplySettingsToInvoiceControls();
            RefreshAllViews();
        }

        #region KPI Dashboard Banner Builder

        /// <summary>
        /// Places the title, a header caption, five badges and the aging panel at fixed pixel
        /// positions, leaving an 8-pixel gap between neighbours: 210+200 ends at 410 and the next
        /// badge starts at 418, then 606, 794, the aging panel at 992 and the low-stock badge at
        /// 1220. No badge text is set here; the labels start out empty.
        /// </summary>
        private Panel BuildTopKpiBanner()
        {
            Panel banner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 86,
                BackColor = Color.White,
                Padding = new Padding(16, 8, 16, 8)
            };

            // Top highlight accent strip spanning the full width of the panel
            banner.Paint += (s, e) =>
            {
                // Math.Max keeps the strip width at 100 or more, so a collapsed or zero-width
                // banner still paints four non-empty segments.
                int totalW = Math.Max(100, banner.Width);
                // Integer division can leave a remainder, for example 1403 / 4 = 350 with 3 pixels
                // left over.
                var sectionWidth = totalW / 4;

                using (SolidBrush sectionA = new SolidBrush(Color.FromArgb(37, 99, 235)))
                using (SolidBrush sectionB = new SolidBrush(Color.FromArgb(13, 148, 136)))
                using (SolidBrush sectionC = new SolidBrush(Color.FromArgb(217, 119, 6)))
                using (SolidBrush sectionD = new SolidBrush(Color.FromArgb(225, 29, 72)))
                {
                    e.Graphics.FillRectangle(sectionA, 0, 0, sectionWidth, 5);
                    e.Graphics.FillRectangle(sectionB, sectionWidth, 0, sectionWidth, 5);
                    e.Graphics.FillRectangle(sectionC, sectionWidth * 2, 0, sectionWidth, 5);
                    // The last segment covers whatever remains instead of one more sectionWidth;
                    // with a 1403-pixel banner it starts at 1050 and spans 353 pixels, so the
                    // strip reaches the right edge.
                    e.Graphics.FillRectangle(sectionD, sectionWidth * 3, 0, totalW - sectionWidth * 3, 5);
                }

                // Subtle bottom border separation line
                using (Pen borderPen = new Pen(Color.FromArgb(226, 232, 240), 1f))
                {
                    // Drawn at Height - 1 because the row at Height is outside the client area and
                    // would not be visible.
                    e.Graphics.DrawLine(borderPen, 0, banner.Height - 1, banner.Width, banner.Height - 1);
                }
            };

            Label titleLabel = new Label
            {
                Text = "ClearLedger",
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI", 17f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(18, 28)
            };
            banner.Controls.Add(titleLabel);

            Label bannerPanelHeader = new Label
            {
                Text = "SUMMARY — LIVE ACCOUNTS RECEIVABLE, PAST-DUE AGING & INVENTORY STATUS",
                ForeColor = Color.FromArgb(30, 58, 138),
                Font = new Font("Segoe UI Semibold", 8.25f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(210, 8)
            };
            banner.Controls.Add(bannerPanelHeader);

            // Clicking jumps to the pending payments report (tab 4) and resets the bucket filter
            // to its first entry.
            _kpiOpenArLabel = CreateKpiBadge(banner, 210, 200, Color.FromArgb(37, 99, 235), Color.FromArgb(239, 246, 255), Color.FromArgb(191, 219, 254));
            _kpiOpenArLabel.Cursor = Cursors.Hand;
            _kpiOpenArLabel.Click += (s, e) =>
            {
                // The tab is selected before the filter changes. The null check means a click only
                // switches tabs when _arBucketFilterCombo has not been created.
                _mainTabs.SelectedIndex = 4;
                if (_arBucketFilterCombo != null) _arBucketFilterCombo.SelectedIndex = 0;
            };

            _kpiPastDue30Label = CreateKpiBadge(banner, 418, 180, Color.FromArgb(217, 119, 6), Color.FromArgb(255, 251, 235), Color.FromArgb(253, 230, 138));
            _kpiPastDue30Label.Cursor = Cursors.Hand;
            _kpiPastDue30Label.Click += (s, e) =>
            {
                _mainTabs.SelectedIndex = 4;
                if (_arBucketFilterCombo != null) _arBucketFilterCombo.SelectedIndex = 2;
            };

            _kpiPastDue60Label = CreateKpiBadge(banner, 606, 180, Color.FromArgb(234, 88, 12), Color.FromArgb(255, 247, 237), Color.FromArgb(254, 215, 170));
            _kpiPastDue60Label.Cursor = Cursors.Hand;
            _kpiPastDue60Label.Click += (s, e) =>
            {
                _mainTabs.SelectedIndex = 4;
                if (_arBucketFilterCombo != null) _arBucketFilterCombo.SelectedIndex = 3;
            };

            _kpiPastDue90PlusLabel = CreateKpiBadge(banner, 794, 190, Color.FromArgb(225, 29, 72), Color.FromArgb(255, 241, 242), Color.FromArgb(254, 205, 211));
            _kpiPastDue90PlusLabel.Cursor = Cursors.Hand;
            _kpiPastDue90PlusLabel.Click += (s, e) =>
            {
                _mainTabs.SelectedIndex = 4;
                if (_arBucketFilterCombo != null) _arBucketFilterCombo.SelectedIndex = 5;
            };

            // Aging summary dropdown section
            Panel agingPanel = new Panel
            {
                Location = new Point(992, 28),
                Size = new Size(220, 48),
                BackColor = Color.FromArgb(245, 243, 255)
            };
            // Paints a 6-pixel accent bar on the left and a 1-pixel border whose right and bottom
            // edges sit at Width - 1 and Height - 1, so they stay inside the panel.
            agingPanel.Paint += (s, e) =>
            {
                using (SolidBrush accentBrush = new SolidBrush(Color.FromArgb(124, 58, 237)))
                using (Pen borderPen = new Pen(Color.FromArgb(221, 214, 254), 1f))
                {
                    e.Graphics.FillRectangle(accentBrush, 0, 0, 6, agingPanel.Height);
                    e.Graphics.DrawRectangle(borderPen, 0, 0, agingPanel.Width - 1, agingPanel.Height - 1);
                }
            };

            Label agingTitle = new Label
            {
                Text = "SUMMARY BY AGING BUCKET:",
                ForeColor = Color.FromArgb(91, 33, 182),
                Font = new Font("Segoe UI Semibold", 7.5f, FontStyle.Bold),
                Location = new Point(12, 3),
                AutoSize = true
            };

            // No items are added here, so the dropdown starts empty.
            _kpiAgingDropdown = new ComboBox
            {
                Location = new Point(12, 20),
                Width = 198,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular)
            };

            _kpiAgingDropdown.SelectedIndexChanged += (s, e) =>
            {
                // Index 0 is ignored, so choosing the first entry leaves the receivables filter
                // unchanged.
                if (_kpiAgingDropdown.SelectedIndex > 0 && _arBucketFilterCombo != null)
                {
                    // Math.Min clamps the copied index to the filter's last entry; for example,
                    // dropdown index 6 with a five-item filter selects index 4. If the filter has
                    // no items the result is -1, which clears its selection.
                    _arBucketFilterCombo.SelectedIndex = Math.Min(_arBucketFilterCombo.Items.Count - 1, _kpiAgingDropdown.SelectedIndex);
                }
            };

            agingPanel.Controls.Add(agingTitle);
            agingPanel.Controls.Add(_kpiAgingDropdown);
            banner.Controls.Add(agingPanel);

            _kpiLowStockLabel = CreateKpiBadge(banner, 1220, 210, Color.FromArgb(13, 148, 136), Color.FromArgb(240, 253, 250), Color.FromArgb(153, 246, 228));
            _kpiLowStockLabel.Cursor = Cursors.Hand;
            // Unlike the receivables badges, this one sets no filter and only switches to tab 2.
            _kpiLowStockLabel.Click += (s, e) => _mainTabs.SelectedIndex = 2;

            return banner;
        }

        /// <summary>
        /// Each badge is added to the parent before it is returned, always at y = 28 with a height
        /// of 48 to match the aging panel. The 8-pixel left padding keeps the text clear of the
        /// 6-pixel accent strip.
        /// </summary>
        private static Label CreateKpiBadge(Control parent, int left, int width, Color stripColor, Color tintBg, Color borderColor)
        {
            Label lbl = new Label
            {
                Location = new Point(left, 28),
                Size = new Size(width, 48),
                BackColor = tintBg,
                ForeColor = Color.FromArgb(15, 23, 42),
                Padding = new Padding(8, 0, 0, 0),
                Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // The lambda captures the strip and border colours, so each badge keeps its own
            // colours on every repaint. Like the aging panel, the border is drawn at Width - 1 and
            // Height - 1 so it stays inside the label.
            lbl.Paint += (s, e) =>
            {
                // Clean accounting border outline envelope
                using (SolidBrush accentBrush = new SolidBrush(stripColor))
                using (Pen borderPen = new Pen(borderColor, 1f))
                {
                    e.Graphics.FillRectangle(accentBrush, 0, 0, 6, lbl.Height);
                    e.Graphics.DrawRectangle(borderPen, 0, 0, lbl.Width - 1, lbl.Height - 1);
                }
            };

            parent.Controls.Add(lbl);
            return lbl;
        }

        /// <summary>
        /// Evaluates a high-contrast functional color branding for each individual section.
        /// </summary>
        private static void GetTabFunctionalPalette(int tabIndex, out Color accentBarColor, out Color selectedTintBg, out Color unselectedTintBg)
        {
            // Tabs are coloured in pairs: 0 and 1 use blue, 2 and 3 teal, 4 and 5 amber. The
            // default branch covers 6 and any other index, including negative ones. Every branch
            // assigns all three out values, and the unselected tint is the same in each branch, so
            // only selected tabs differ in background.
            switch (tabIndex)
            {
                case 0: // Invoicing & Receipts (Primary Accounting Blue)
                case 1:
                    accentBarColor = Color.FromArgb(37, 99, 235);   // #2563EB
                    selectedTintBg = Color.FromArgb(239, 246, 255); // #EFF6FF (Professional Azure)
                    unselectedTintBg = Color.FromArgb(248, 250, 252);
                    break;
                case 2: // Inventory & Customers (Teal)
                case 3:
                    accentBarColor = Color.FromArgb(13, 148, 136);  // #0D9488
                    selectedTintBg = Color.FromArgb(240, 253, 250); // #F0FDFA (Teal Mint)
                    unselectedTintBg = Color.FromArgb(248, 250, 252);
                    break;
                case 4: // Pending Report & Reports (Amber Gold)
                case 5:
                    accentBarColor = Color.FromArgb(217, 119, 6);   // #D97706
                    selectedTintBg = Color.FromArgb(255, 251, 235); // #FFFBEB (Professional Gold)
                    unselectedTintBg = Color.FromArgb(248, 250, 252);
                    break;
                default: // Settings (Premium Enterprise Slate Grey)
                    accentBarColor = Color.FromArgb(100, 116, 139); // #64748B
                    selectedTintBg = Color.FromArgb(241, 245, 249); // #F1F5F9
                    unselectedTintBg = Color.FromArgb(248, 250, 252);
                    break;
            }
        }

        /// <summary>
        /// Runs once per tab each time the control redraws its tab strip. It fills the tab
        /// rectangle, draws an accent strip, dividing lines and the title, and creates and disposes
        /// every brush, pen and font inside that call.
        /// </summary>
        private void OnMainTabsDrawItem(object sender, DrawItemEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Selection is decided by comparing e.Index with the control's current SelectedIndex,
            // and that one flag sets the background, text colour, strip width, font weight and
            // right divider.
            bool isSelected = (e.Index == _mainTabs.SelectedIndex);
            Rectangle tabArea = _mainTabs.GetTabRect(e.Index);

            // Resolve dynamic colors from the tab's functional section settings
            GetTabFunctionalPalette(e.Index, out var accentBarColor, out var selectedTintBg, out var unselectedTintBg);

            Color tabBackgroundColor = isSelected ? selectedTintBg : unselectedTintBg;
            Color textColor = isSelected ? Color.FromArgb(15, 23, 42) : Color.FromArgb(71, 85, 105);

            // Clean theme background rect tint
            using (var bgBrush = new SolidBrush(tabBackgroundColor))
            {
                g.FillRectangle(bgBrush, tabArea);
            }

            // Dynamic functional section color strip on the left border
            int stripWidth = isSelected ? 7 : 4;
            using (var stripBrush = new SolidBrush(accentBarColor))
            {
                g.FillRectangle(stripBrush, new Rectangle(tabArea.X, tabArea.Y + 2, stripWidth, tabArea.Height - 4));
            }

            // Unified minimalist dividing borders
            using (var borderPen = new Pen(Color.FromArgb(226, 232, 240), 1f))
            {
                // Every tab gets a bottom divider, so the stacked tabs stay visually separated.
                g.DrawLine(borderPen, tabArea.Left, tabArea.Bottom - 1, tabArea.Right, tabArea.Bottom - 1);
                // The right-hand divider is skipped on the selected tab, so it appears open toward
                // its page.
                if (!isSelected)
                {
                    g.DrawLine(borderPen, tabArea.Right - 1, tabArea.Top, tabArea.Right - 1, tabArea.Bottom);
                }
            }

            // Tab Title rendering
            string text = _mainTabs.TabPages[e.Index].Text;
            // The title starts 16 pixels from the tab's left edge, clear of even the 7-pixel
            // strip, and is 22 pixels narrower than the tab. TextRenderer with EndEllipsis
            // shortens titles that do not fit, and VerticalCenter centres them in the full tab
            // height.
            Rectangle textRect = new Rectangle(tabArea.X + 16, tabArea.Y, tabArea.Width - 22, tabArea.Height);
            using (Font tabFont = new Font("Segoe UI", 9.5f, isSelected ? FontStyle.Bold : FontStyle.Regular))
            {
                TextRenderer.DrawText(
                    g, 
                    text, 
                    tabFont, 
                    textRect, 
                    textColor, 
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            }
        }

        #endregion
    }
}
