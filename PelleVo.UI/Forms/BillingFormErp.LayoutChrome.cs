/*
 * Themes, sizes and lays out the billing form's summary sidebar, footer and grid host.
 * ApplyBillingChrome reads theme colors, sets fonts and colors, then hands off to StyleBillSummary
 * for the sidebar rows and finally grows the sidebar input hosts to fit. BuildFooter creates the
 * footer once, and every layout pass of its button flow re-runs FitFooterHeightToButtons, which
 * sets the height of the root layout's footer row. SetPaymentSidebarVisible switches between the
 * sidebar and its slim auto-hide tab and re-lays out the dependent pieces.
 * ResolveEffectiveProductsPerRow reads that same visibility flag, and catalog refits are debounced
 * through a 160 ms timer.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading;
using System.Windows.Forms;
using PelleVo.Models;
using PelleVo.Models.Theme;
using PelleVo.Services;
using PelleVo.UI;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using PelleVo.ApiClient;
using ClosedXML.Excel;
using Jint;
using ZXing;

namespace PelleVo.UI.Forms
{
    public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
    {
        private void StyleBillSummary(AppTheme t, Color accent, Color cardBack)
        {
            // The theme size is clamped to 9–10.5 pt, so a theme FontSize of 12 gives 10.5 and 8
            // gives 9. Every summary font below is derived from this value.
            var baseSize = Math.Clamp((float)t.FontSize, 9f, 10.5f);
            var labelFont = new Font("Segoe UI", baseSize, FontStyle.Regular, GraphicsUnit.Point);
            var emphasisFont = new Font("Segoe UI", baseSize + 0.5f, FontStyle.Bold, GraphicsUnit.Point);
            var labelColor = ThemeEngine.FromHex(t.LabelColor);
            // Blends the accent 88% toward white. For an accent of (0,120,215) this gives
            // (224,239,250).
            var infoSurface = BlendColor(accent, Color.White, 0.88f);
            var warningSurface = Color.FromArgb(253, 236, 236);
            // Stored in a field rather than a local so the divider color outlives this call.
            _sidebarDividerColor = BlendColor(accent, Color.White, 0.75f);

            _pnlPaymentSidebar.BackColor = cardBack;
            _pnlSidebarScroll.BackColor = cardBack;
            if (_sidebarTable != null)
                _sidebarTable.BackColor = cardBack;

            // Uses the same captions that DrawSidebarAutoHideTab paints on the collapsed tab.
            _lblSidebarTitle.Text = _orderMode ? "Order Summary" : "Bill Summary";
            _lblSidebarTitle.BackColor = accent;
            _lblSidebarTitle.ForeColor = Color.White;
            _lblSidebarTitle.Font = new Font("Segoe UI", baseSize + 1.5f, FontStyle.Bold, GraphicsUnit.Point);
            _pnlSidebarTitleHost.BackColor = accent;
            // The title host is sized from the measured height of "Ag" (ascender plus descender)
            // plus 14 pixels of room, so it follows the font chosen just above.
            _pnlSidebarTitleHost.Height = TextRenderer.MeasureText("Ag", _lblSidebarTitle.Font).Height + 14;
            _btnCollapseSidebar.BackColor = accent;
            _btnCollapseSidebar.ForeColor = Color.White;
            _lblFooterPayableAmount.ForeColor = accent;
            // Kept so the MouseLeave handler in WireSidebarAutoHideTab can restore the tab to this
            // color after a hover.
            _sidebarTabAccent = accent;
            _pnlSidebarAutoHideTab.BackColor = accent;

            foreach (var section in _sidebarSections)
            {
                section.Font = emphasisFont;
                section.ForeColor = labelColor;
                section.BackColor = cardBack;
            }

            // Strong and InfoStrong rows get the bold font. Info and InfoStrong rows get the pale
            // accent surface, Warn rows the pale red one, and all other bands the card color. A
            // value control is only recolored when it is a Label; other controls keep their own
            // background.
            foreach (var (label, value, band) in _sidebarStyledRows)
            {
                label.Font = band == SidebarBand.Strong || band == SidebarBand.InfoStrong ? emphasisFont : labelFont;
                var rowBack = band switch
                {
                    SidebarBand.Info or SidebarBand.InfoStrong => infoSurface,
                    SidebarBand.Warn => warningSurface,
                    _ => cardBack
                };
                label.BackColor = rowBack;
                if (value is Label valueLabel)
                    valueLabel.BackColor = rowBack;
            }

            // Resets the plain amount rows to the regular font.
            foreach (var summaryRow in new[] { _lblTaxable, _lblCgst, _lblSgst, _lblIgst, _lblProductCountSummary, _lblPaymentCharge })
                summaryRow.Font = labelFont;

            // Sizes step up from the base. With a base of 10, total is 12, the discount, round-off
            // and previous-balance rows are 10.5, balance is 11.5, and grand total and amount to
            // pay are 13.
            _lblTotal.Font = new Font("Segoe UI", baseSize + 2f, FontStyle.Bold, GraphicsUnit.Point);
            _lblAfterDiscount.Font = new Font("Segoe UI", baseSize + 0.5f, FontStyle.Bold, GraphicsUnit.Point);
            _lblRoundOff.Font = new Font("Segoe UI", baseSize + 0.5f, FontStyle.Bold, GraphicsUnit.Point);
            _lblPreviousBalance.Font = new Font("Segoe UI", baseSize + 0.5f, FontStyle.Bold, GraphicsUnit.Point);
            _lblGrandTotal.Font = new Font("Segoe UI", baseSize + 3f, FontStyle.Bold, GraphicsUnit.Point);
            _lblTotalToPay.Font = new Font("Segoe UI", baseSize + 3f, FontStyle.Bold, GraphicsUnit.Point);
            _lblTotalToPay.ForeColor = accent;
            _lblBalance.Font = new Font("Segoe UI", baseSize + 1.5f, FontStyle.Bold, GraphicsUnit.Point);
        }

        /// <summary>
        /// Linear blend per channel, with the weight clamped to 0–1 (0 returns from, 1 returns to).
        /// The result is always opaque because alpha is not carried. Black to white at 0.5 gives
        /// 127.5 per channel, which Math.Round takes to even, so 128.
        /// </summary>
        private static Color BlendColor(Color from, Color to, float toWeight)
        {
            var weight = Math.Clamp(toWeight, 0f, 1f);
            return Color.FromArgb(
                (int)Math.Round(from.R * (1 - weight) + to.R * weight),
                (int)Math.Round(from.G * (1 - weight) + to.G * weight),
                (int)Math.Round(from.B * (1 - weight) + to.B * weight));
        }

        /// <summary>
        /// Each host can only grow here, because FitSidebarHostHeight never lowers a height.
        /// </summary>
        private void FitSidebarInputHeights()
        {
            FitSidebarHostHeight(_pnlDiscHost, _sidebarDiscFlow);
            FitSidebarHostHeight(_pnlShippingHost, _sidebarShipFlow);
            FitSidebarHostHeight(_pnlPaidHost, _numPaid);
            FitSidebarHostHeight(_pnlCollectedHost, _numCollected);
        }

        private static void SplitSidebarFlowWidth(FlowLayoutPanel flow, Control first, Control second, float firstShare)
        {
            // Takes the flow's padding, both margins and one spare pixel off the width, so the
            // pair stays on one line. Example: width 200, padding 8, margins 6 and 6 gives 179; a
            // share of 0.6 gives 107 (truncated) and 72.
            var available = flow.ClientSize.Width - flow.Padding.Horizontal - first.Margin.Horizontal - second.Margin.Horizontal - 1;
            // Nothing is resized while the flow has no usable width, for example before it has
            // been laid out.
            if (available <= 0)
                return;

            var firstWidth = (int)(available * firstShare);
            first.Width = firstWidth;
            // The second control takes the remainder, so the two widths always add up to exactly
            // the available width.
            second.Width = available - firstWidth;
        }

        private static void FitSidebarHostHeight(Panel host, Control? content)
        {
            if (content == null)
                return;

            int needed;
            // For a flow, the needed height is its tallest child plus that child's vertical
            // margins plus the flow's own padding. For other content it is the preferred height
            // plus the host's padding.
            if (content is FlowLayoutPanel flow)
            {
                var maxChild = 0;
                foreach (Control child in flow.Controls)
                    maxChild = Math.Max(maxChild, child.Height + child.Margin.Vertical);
                needed = maxChild + flow.Padding.Vertical;
            }
            else
            {
                needed = content.PreferredSize.Height + host.Padding.Vertical;
            }

            // Only ever grows the host, so a shorter content never shrinks it back.
            if (needed > host.Height)
                host.Height = needed;
        }

        /// <summary>Keep footer workflow buttons visible on narrow billing screens by growing the footer row when buttons wrap.</summary>
        private void FitFooterHeightToButtons()
        {
            // Returns until the root layout and footer exist and have a width. Calls made during
            // BuildFooter therefore have no effect.
            if (_rootLayout == null || _footerButtons == null || _footerButtons.Width <= 0)
                return;

            // Measuring against the current width makes the preferred height include any rows that
            // the wrapping buttons spill into.
            var buttonsH = _footerButtons.GetPreferredSize(new Size(_footerButtons.Width, 0)).Height;
            var payableH = _pnlFooterPayable.Visible
                ? _pnlFooterPayable.GetPreferredSize(Size.Empty).Height
                : 0;
            var needed = Math.Max(buttonsH, payableH) + _footerButtons.Margin.Vertical + _pnlBillingFooter.Padding.Vertical;
            // The footer row is never shorter than 56 pixels, even when every button fits on one
            // line.
            needed = Math.Max(needed, 56);

            // Row 1 of the root layout holds the footer. Changing its height triggers layout
            // again, and through the Layout handler another call here, so the 1-pixel tolerance
            // lets that loop settle.
            var row = _rootLayout.RowStyles[1];
            if (Math.Abs(row.Height - needed) > 1f)
                row.Height = needed;
        }

        private Control BuildFooter()
        {
            // Two columns: the buttons take all remaining width and the payable strip gets its
            // auto-sized width.
            var footerBar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
            };
            footerBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footerBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Workflow buttons: wrap to a second row instead of overflowing off screen.
            _footerButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(2, 4, 4, 4),
                BackColor = ShortcutBarColor
            };
            // Any re-layout of the buttons (resize, wrap, visibility change) recomputes the footer
            // height.
            _footerButtons.Layout += (_, _) => FitFooterHeightToButtons();
            // The order of these Adds is the left-to-right order, and so also the order in which
            // buttons wrap onto a second row.
            _footerButtons.Controls.Add(_btnPreview);
            _footerButtons.Controls.Add(_btnPdf);
            _footerButtons.Controls.Add(_btnPrint);
            _footerButtons.Controls.Add(_btnSms);
            _footerButtons.Controls.Add(_btnWhatsapp);
            _footerButtons.Controls.Add(_btnCustomProduct);
            _footerButtons.Controls.Add(_btnFocusParty);
            _footerButtons.Controls.Add(_btnNewBill);
            _footerButtons.Controls.Add(_btnCloseBillTab);
            _footerButtons.Controls.Add(_btnBillHold);
            _footerButtons.Controls.Add(_btnRecall);
            _footerButtons.Controls.Add(_btnSave);

            // GrowAndShrink lets the AutoSize column follow the strip's width in both directions.
            var payableStrip = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(8, 2, 4, 2),
                BackColor = ShortcutBarColor,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            _pnlFooterPayable.Controls.Add(_lblFooterPayableCaption);
            _pnlFooterPayable.Controls.Add(_lblFooterPayableAmount);
            payableStrip.Controls.Add(_pnlFooterPayable);

            footerBar.BackColor = ShortcutBarColor;
            footerBar.Controls.Add(_footerButtons, 0, 0);
            footerBar.Controls.Add(payableStrip, 1, 0);
            _pnlBillingFooter.Controls.Add(footerBar);

            // Fills in the caption, amount and visibility before the footer is first shown.
            UpdateFooterPayableUi();
            return _pnlBillingFooter;
        }

        /// <summary>Shows the summary sidebar, or hides it and shows a slim tab to restore it.</summary>
        private bool _sidebarCollapsed => !_paymentSidebarVisible;

        /// <summary>
        /// Collapsed is simply the inverse of the visibility flag.
        /// </summary>
        private void SetSidebarCollapsed(bool collapsed) => SetPaymentSidebarVisible(!collapsed);

        /// <summary>Lays the children of a one-line flow across its width, keeping their width ratio.</summary>
        private static void FitHorizontalFlowChildDock(FlowLayoutPanel? flow)
        {
            // Handles only flows with exactly two children, splitting the width in their current
            // ratio. Widths of 60 and 40 give a share of 0.6.
            if (flow == null || flow.Controls.Count != 2)
                return;
            var first = flow.Controls[0];
            var second = flow.Controls[1];
            var total = first.Width + second.Width;
            if (total > 0)
                SplitSidebarFlowWidth(flow, first, second, first.Width / (float)total);
        }

        private void SetPaymentSidebarVisible(bool visible)
        {
            // Returns early only when the flag and both panels already agree. A panel whose
            // visibility drifted from the flag is therefore still corrected.
            if (_paymentSidebarVisible == visible &&
                _pnlPaymentSidebar.Visible == visible &&
                _pnlSidebarAutoHideTab.Visible == !visible)
                return;

            _paymentSidebarVisible = visible;
            _pnlPaymentSidebar.Visible = visible;
            _pnlSidebarAutoHideTab.Visible = !visible;

            _toolTip.SetToolTip(_btnCollapseSidebar, "Auto Hide");
            _toolTip.SetToolTip(_pnlSidebarAutoHideTab, _orderMode ? "Show Order Summary" : "Show Bill Summary");
            _btnCollapseSidebar.Invalidate();
            _pnlSidebarAutoHideTab.Invalidate();
            // The body is re-laid out first, so the popup and catalog below see the new space.
            _pnlBillingBody.PerformLayout();

            if (_pnlSuggestionsHost.Visible)
                PositionSuggestionPopup();

            // The catalog only depends on the freed or taken width when images or left-hand
            // categories are shown.
            if (_showProductImages || _displayCategoryLeft)
                ApplyCategoryCatalogUi();

            FitFooterHeightToButtons();
        }

        private void WireSidebarAutoHideTab()
        {
            _pnlSidebarAutoHideTab.Paint += DrawSidebarAutoHideTab;
            _pnlSidebarAutoHideTab.Click += (_, _) => SetPaymentSidebarVisible(true);
            _pnlSidebarAutoHideTab.MouseEnter += (_, _) =>
            {
                // Lightens the stored accent by 15% on hover and repaints, because the paint
                // handler clears to the current BackColor.
                _pnlSidebarAutoHideTab.BackColor = ControlPaint.Light(_sidebarTabAccent, 0.15f);
                _pnlSidebarAutoHideTab.Invalidate();
            };
            _pnlSidebarAutoHideTab.MouseLeave += (_, _) =>
            {
                _pnlSidebarAutoHideTab.BackColor = _sidebarTabAccent;
                _pnlSidebarAutoHideTab.Invalidate();
            };
        }

        private void DrawSidebarAutoHideTab(object? sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Clearing to BackColor is what makes the hover color visible.
            g.Clear(_pnlSidebarAutoHideTab.BackColor);

            var caption = _orderMode ? "Order Summary" : "Bill Summary";
            using var font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            // Moves the origin to the tab's center and rotates −90°, so the caption reads
            // bottom-to-top. It is drawn offset by half its measured size so it stays centered.
            g.TranslateTransform(_pnlSidebarAutoHideTab.Width / 2f, _pnlSidebarAutoHideTab.Height / 2f);
            g.RotateTransform(-90);
            var size = g.MeasureString(caption, font);
            using var brush = new SolidBrush(Color.White);
            g.DrawString(caption, font, brush, -size.Width / 2f, -size.Height / 2f);
            // Undoes the rotation so nothing drawn later on this Graphics is rotated.
            g.ResetTransform();
        }

        private void DrawAutoHidePinButton(object? sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            var w = _btnCollapseSidebar.ClientSize.Width;
            var h = _btnCollapseSidebar.ClientSize.Height;
            // Draws a pin icon centered in the button: a filled head, a stem below it and a
            // crossbar.
            var cx = w / 2f;
            var cy = h / 2f;

            using var pen = new Pen(Color.White, 1.6f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            using var head = new SolidBrush(Color.White);

            // Pin head
            g.FillEllipse(head, cx - 4.5f, cy - 6.5f, 9f, 7f);
            // Pin stem
            g.DrawLine(pen, cx, cy + 0.5f, cx, cy + 7f);
            // Crossbar across the bottom of the pin head.
            g.DrawLine(pen, cx - 5.5f, cy - 1f, cx + 5.5f, cy - 1f);
        }

        private int ResolveEffectiveProductsPerRow()
        {
            // The configured count is at least 1.
            var configured = Math.Max(1, _productsPerRowDesktop);
            // Uses the catalog width when it is visible and wider than 40, else the root layout
            // width when wider than 40. Otherwise it returns the configured count unchanged. A
            // null root layout compares as false here.
            var visibleWidth = (_categoryCatalog.Visible && _categoryCatalog.ClientSize.Width > 40)
                ? _categoryCatalog.ClientSize.Width
                : (_rootLayout?.ClientSize.Width > 40 ? _rootLayout.ClientSize.Width : 0);
            if (visibleWidth <= 0)
                return configured;

            var gap = _showProductImages ? 12 : 6;
            var minCardWidth = _showProductImages ? 160 : 72;
            var inset = 24;
            // Usable width is at least one card wide, so maxFit is always at least 1.
            var usable = Math.Max(minCardWidth, visibleWidth - inset);
            // Example with images: width 1000, so usable is 976, and (976+12)/(160+12) gives 5.
            // With 4 configured, the open sidebar keeps 4 and the hidden sidebar raises it to 5.
            // The result never exceeds 20.
            var maxFit = Math.Max(1, (usable + gap) / (minCardWidth + gap));
            maxFit = Math.Min(20, maxFit);

            // With sidebar hidden, show as many columns as fit; otherwise respect sidebar-open layout.
            return _paymentSidebarVisible
                ? Math.Clamp(Math.Min(configured, maxFit), 1, 20)
                : Math.Clamp(Math.Max(configured, maxFit), 1, 20);
        }

        private void UpdateFooterPayableUi()
        {
            var show = !_hideOrderAmounts;
            _pnlFooterPayable.Visible = show;
            _lblFooterPayableCaption.Text = _orderMode ? "Order Total" : "Amount Payable";
            // The amount is shown with a rupee sign, two decimals and current-culture separators.
            _lblFooterPayableAmount.Text = "₹" + _footerPayableAmount.ToString("0.00", CultureInfo.CurrentCulture);
            // Both labels get the wider label's width as their minimum, so caption and amount
            // align in one column.
            var colWidth = Math.Max(
                _lblFooterPayableCaption.PreferredSize.Width,
                _lblFooterPayableAmount.PreferredSize.Width);
            _lblFooterPayableCaption.MinimumSize = new Size(colWidth, 0);
            _lblFooterPayableAmount.MinimumSize = new Size(colWidth, 0);
            FitFooterHeightToButtons();
        }

        private void ScheduleCatalogColumnRefit()
        {
            if (!_showProductImages && !_displayCategoryLeft)
                return;

            // Debounce: each call restarts the 160 ms timer, so a burst of calls produces a single
            // refit. Removing the handler before adding it keeps exactly one subscription.
            _catalogColumnRefitTimer ??= new System.Windows.Forms.Timer { Interval = 160 };
            _catalogColumnRefitTimer.Stop();
            _catalogColumnRefitTimer.Tick -= OnCatalogColumnRefitTick;
            _catalogColumnRefitTimer.Tick += OnCatalogColumnRefitTick;
            _catalogColumnRefitTimer.Start();
        }

        private void OnCatalogColumnRefitTick(object? sender, EventArgs e)
        {
            // Stopping makes the timer one-shot. The flags are checked again because they may have
            // changed during the wait.
            _catalogColumnRefitTimer?.Stop();
            if (!_showProductImages && !_displayCategoryLeft)
                return;
            ApplyCategoryCatalogUi();
        }

        private void ApplyBillingChrome(AppTheme t)
        {
            var altGrid = ThemeEngine.FromHex(t.GridAlternatingRowBack);
            _ = ThemeEngine.FromHex(t.BackgroundColor);
            var fieldBack = ThemeEngine.FromHex(t.InputBackColor);
            var totalFg = ThemeEngine.FromHex(t.PrimaryButtonColor);

            _pnlBillingBody.BackColor = altGrid;
            _pnlBillingFooter.BackColor = ShortcutBarColor;
            // This lightened sidebar color and the fonts set below are assigned before
            // StyleBillSummary.
            _pnlPaymentSidebar.BackColor = ControlPaint.Light(fieldBack, -0.030f);
            _pnlDiscHost.BackColor = fieldBack;
            _pnlPaidHost.BackColor = fieldBack;
            foreach (Control? ctrl in _pnlDiscHost.Controls)
            {
                if (ctrl is FlowLayoutPanel discFlow)
                    discFlow.BackColor = fieldBack;
            }

            _lblTotal.ForeColor = totalFg;
            _lblAfterDiscount.ForeColor = totalFg;
            _lblRoundOff.ForeColor = totalFg;
            _lblGrandTotal.ForeColor = totalFg;
            _lblPaymentCharge.ForeColor = ThemeEngine.FromHex(t.LabelColor);
            // For example, a theme FontSize of 9 gives 11 before the 12-point floor applies, so
            // the result is 12.
            var emphSz = Math.Max(t.FontSize + 2d, 12);
            _lblAfterDiscount.Font = new Font("Segoe UI", (float)Math.Max(t.FontSize + 1d, 10), FontStyle.Bold, GraphicsUnit.Point);
            _lblGrandTotal.Font = new Font("Segoe UI", (float)emphSz, FontStyle.Bold, GraphicsUnit.Point);
            _lblPaymentCharge.Font = new Font("Segoe UI", (float)Math.Max(t.FontSize, 9.25), FontStyle.Regular, GraphicsUnit.Point);
            _lblBalance.Font = new Font("Segoe UI", (float)Math.Max(t.FontSize + 1d, 11), FontStyle.Bold, GraphicsUnit.Point);
            _lblBalance.ForeColor = Color.FromArgb(0x00, 0x80, 0x50);
            var prevBal = Color.FromArgb(0xDC, 0x5A, 0x5A);
            _lblPreviousBalance.ForeColor = prevBal;
            if (_rowPreviousBalanceCaption is Label pbCaption)
                pbCaption.ForeColor = prevBal;
            // Because this runs later, its fonts for the discount, grand total, payment charge and
            // balance labels remain. So does its sidebar background, which is fieldBack.
            StyleBillSummary(t, totalFg, fieldBack);
            ApplyActionButtonSizing();
            RefreshPendingActionVisuals();
            // Runs after the styling, because the new fonts change the controls' preferred
            // heights.
            FitSidebarInputHeights();
        }

        private void ConfigureGrid()
        {
            _grid.Dock = DockStyle.Fill;
            _grid.Tag = "BillingGrid";
            // Columns are defined in code, and rows are never added or deleted by the user
            // directly.
            _grid.AutoGenerateColumns = false;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.AllowUserToResizeColumns = true;

            EnsureBillingGridColumns();
            // Custom column definitions are loaded from settings before being applied to the grid.
            // Stored widths are then loaded for the known column set before the layout is applied.
            PelleVo.UI.Helpers.BillingCustomColumns.LoadFromSettings(SessionContext.Bootstrap?.Settings);
            ApplyCustomColumnsToGrid();

            _billingColWidths = PelleVo.UI.Helpers.GridColumnWidthHelper.LoadWidths(
                SessionContext.Bootstrap?.Settings,
                PelleVo.UI.Helpers.BillingGridColumnSettings.Columns);
            ApplyBillingGridColumnLayout();
            // Removing each handler before adding it stops a repeated call from subscribing twice.
            // This matters for the static settings event in particular.
            _grid.ColumnWidthChanged -= BillingGrid_ColumnWidthChanged;
            _grid.ColumnWidthChanged += BillingGrid_ColumnWidthChanged;
            PelleVo.UI.Helpers.BillingGridColumnSettings.WidthsChangedFromSettings -= BillingGridColumnSettings_WidthsChangedFromSettings;
            PelleVo.UI.Helpers.BillingGridColumnSettings.WidthsChangedFromSettings += BillingGridColumnSettings_WidthsChangedFromSettings;

            // Runs only after the columns exist, because the tab and blank row fill those columns.
            AddNewBillTab();
            AddBlankRow();
        }

        private void EnsureBillingGridFillsFrame(Control frame)
        {
            if (_grid.IsDisposed || frame.IsDisposed)
                return;

            // Wait until WinForms has finished computing the final frame bounds
            // (the host is mid-setup at the time the first layout event fires).
            if (frame.ClientSize.Width < 80 || frame.ClientSize.Height < 60)
                return;

            if (_grid.Dock != DockStyle.Fill)
                _grid.Dock = DockStyle.Fill;

            // If Dock didn't propagate (sized-before-shown bug), force the bounds.
            if (_grid.Width >= frame.ClientSize.Width - 8 && _grid.Height >= frame.ClientSize.Height - 8)
                return;

            // Toggling Dock around an explicit Bounds forces the grid to the frame's full client
            // area. The column layout is then reapplied for the new width.
            _grid.SuspendLayout();
            _grid.Dock = DockStyle.None;
            _grid.Bounds = new Rectangle(0, 0, frame.ClientSize.Width, frame.ClientSize.Height);
            _grid.Dock = DockStyle.Fill;
            _grid.ResumeLayout(performLayout: true);
            ApplyBillingGridColumnLayout();
        }

        /// <summary>
        /// Every width change, from the user or from code, is forwarded to
        /// OnBillingGridColumnResizedByUser.
        /// </summary>
        private void BillingGrid_ColumnWidthChanged(object? sender, DataGridViewColumnEventArgs e)
            => OnBillingGridColumnResizedByUser();
    }
}
