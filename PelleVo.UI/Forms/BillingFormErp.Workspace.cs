/*
 * Builds the billing form's main work area and its payment sidebar, and hides the money-related
 * parts of both when order amounts are to be hidden. BuildMainWorkspace stacks the bill tabs, a
 * top row of sale fields, an order-only extras row, the category catalog and the item grid into an
 * eight-row layout. BuildPaymentSidebar fills a two-column table one row at a time through local
 * helpers that share a row counter. Those helpers record every caption/value pair in _sidebarRows
 * and _sidebarStyledRows and every header in _sidebarSections. ApplyOrderAmountVisibility walks
 * those lists, so it only hides rows that were added before it runs. DrawBillTab paints each bill
 * tab in a colour taken from a rotating palette.
 */
using System.Drawing;
using System.Windows.Forms;
using PelleVo.Services;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

/// <summary>Sidebar / bill UI layout — partial for easier maintenance.</summary>
public sealed partial class BillingFormErp
{
// ── Order mode sidebar ──
 private void ApplyOrderAmountVisibility()
 {
  // Returns at once when amounts are not hidden. Nothing here ever sets a control back to visible,
  // so calling this with the flag off restores nothing.
  if (!_hideOrderAmounts)
   return;
  foreach (var (caption, value) in _sidebarRows)
  {
   // The delivery-mode and product-count rows are skipped entirely, so both their caption and
   // value keep whatever visibility they already had.
   if (value == _cmbDelivery || value == _lblProductCountSummary)
    continue;
   caption.Visible = false;
   value.Visible = false;
  }
  // Every section header goes, including "Discount & charges", "Payment" and "Bill options".
  foreach (var section in _sidebarSections)
   section.Visible = false;
  // The price, rate and line-total columns are hidden only if the grid has a column by that name;
  // the Contains check skips any name the grid does not have.
  foreach (var columnName in new[] { ColSp, ColRate, ColLineTotal })
  {
   if (_grid.Columns.Contains(columnName))
    _grid.Columns[columnName].Visible = false;
  }
  // Preview, PDF and print are removed along with the footer payable panel, so amounts cannot be
  // shown or printed from this form.
  _btnPreview.Visible = false;
  _btnPdf.Visible = false;
  _btnPrint.Visible = false;
  _pnlFooterPayable.Visible = false;
 }


 private Control BuildMainWorkspace()
 {
  // Eight rows, indexed 0 to 7. Rows 3 to 5 get no control, and rows 3 to 6 all start at zero
  // height. The catalog placed in row 6 therefore takes no space while that row's height stays at
  // 0.
  _mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new Padding(0, 0, 10, 0) };
  _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
  _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
  // The order-extras row is 44 px in order mode and collapsed to 0 otherwise. This matches the
  // Visible flags set on that row's panels further down.
  _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, _orderMode ? 44 : 0));
  _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
  _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
  _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
  _mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
  // The last row takes all remaining height, and the item grid sits there.
  _mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

  // Write access to the "PRODUCT_MASTER" screen decides whether the top row gets an eighth column
  // for the add-product button.
  bool allowRecordChanges = ScreenPermissionHelper.CanWriteScreen("PRODUCT_MASTER");

  // Column map: 0 "Sale" label, 1 sale type (118 px), 2 bill date caption, 3 date picker (190 px),
  // 4 "Party" label, 5 party host, 6 item search, 7 optional add-product button. Width left after
  // the fixed and auto-sized columns is split 38:62 between party and search. For example, 500 px
  // left over gives 190 px for party and 310 px for search.
  var globalRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = allowRecordChanges ? 8 : 7, Padding = new Padding(0, 2, 0, 4) };
  globalRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
  globalRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
  globalRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
  globalRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
  globalRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
  globalRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
  globalRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
  if (allowRecordChanges)
   globalRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
  globalRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

  globalRow.Controls.Add(new Label { Text = "Sale", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(2, 0, 6, 0) }, 0, 0);
  _cmbSaleType.Anchor = AnchorStyles.Left | AnchorStyles.Right;
  _cmbSaleType.Margin = new Padding(0, 0, 8, 0);
  globalRow.Controls.Add(_cmbSaleType, 1, 0);

  globalRow.Controls.Add(_lblBillDateCaption, 2, 0);
  _dtp.Anchor = AnchorStyles.Left | AnchorStyles.Right;
  _dtp.Margin = new Padding(0, 0, 8, 0);
  globalRow.Controls.Add(_dtp, 3, 0);

  // The customer and dealer combos both fill the same panel and overlap exactly, so what the user
  // sees in the Party cell depends on which of the two is visible.
  var partyHost = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0) };
  _cmbCustomer.Dock = DockStyle.Fill;
  _cmbDealer.Dock = DockStyle.Fill;
  partyHost.Controls.Add(_cmbCustomer);
  partyHost.Controls.Add(_cmbDealer);
  globalRow.Controls.Add(new Label { Text = "Party", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(2, 0, 6, 0) }, 4, 0);
  globalRow.Controls.Add(partyHost, 5, 0);
    _txtItemSearch.Dock = DockStyle.Fill;
  _txtItemSearch.Margin = new Padding(0, 2, 4, 2);
  // Multiline is what lets the 36 px height take effect, because a single-line TextBox keeps a
  // height fixed by its font.
  _txtItemSearch.Multiline = true;
  _txtItemSearch.Height = 36;
  _lblItemSearchHint.Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Regular);
  // The hint label sits inside the textbox as a child and covers part of its text area. Clicking
  // the label passes focus on to the textbox.
  _lblItemSearchHint.Click += (_, _) => _txtItemSearch.Focus();
  // This check keeps the hint label from being added to the textbox a second time.
  if (!_txtItemSearch.Controls.Contains(_lblItemSearchHint))
   _txtItemSearch.Controls.Add(_lblItemSearchHint);
  // The hint is refreshed on every text change and on focus gain and loss. The direct call after
  // these lines sets its state for the empty box before any event fires.
  _txtItemSearch.TextChanged += (_, _) => UpdateItemSearchHint();
  _txtItemSearch.GotFocus += (_, _) => UpdateItemSearchHint();
  _txtItemSearch.LostFocus += (_, _) => UpdateItemSearchHint();
  UpdateItemSearchHint();
  globalRow.Controls.Add(_txtItemSearch, 6, 0);

  // Column 7 only exists when write access was granted, so the button is placed there only in that
  // case; otherwise it is hidden.
  if (allowRecordChanges)
  {
    _btnAddOrganicProduct.Margin = new Padding(4, 0, 0, 0);
    _btnAddOrganicProduct.Anchor = AnchorStyles.Left;
    _btnAddOrganicProduct.Visible = true;
    _btnAddOrganicProduct.FlatAppearance.BorderSize = 0;
    globalRow.Controls.Add(_btnAddOrganicProduct, 7, 0);
  }
  else
  {
    _btnAddOrganicProduct.Visible = false;
  }

  // Six columns: 0 label, 1 party name (45%), 2 delivery checkbox, 3 a 40 px gap, 4 delivery date
  // (178 px), 5 an empty 55% filler. Columns 3 and 5 get no control and only provide spacing.
  var orderExtraRow = new TableLayoutPanel
  {
   Dock = DockStyle.Fill,
   ColumnCount = 6,
   Padding = new Padding(0, 0, 0, 2),
   Visible = _orderMode,
  };
  orderExtraRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
  // Slightly smaller party column and bigger date gets cleaner left-to-right balance.
  orderExtraRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
  orderExtraRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
  orderExtraRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
  orderExtraRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 178));
  orderExtraRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
  orderExtraRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
  orderExtraRow.Controls.Add(new Label
  {
   Text = "Party name",
   AutoSize = true,
   Anchor = AnchorStyles.Left,
   Margin = new Padding(2, 0, 8, 0),
  }, 0, 0);
  _txtPartyName.Dock = DockStyle.Fill;
  _txtPartyName.Margin = new Padding(0, 4, 10, 4);
  orderExtraRow.Controls.Add(_txtPartyName, 1, 0);
  _chkDelivery.Anchor = AnchorStyles.Left;
  _chkDelivery.Margin = new Padding(2, 8, 4, 0);
  orderExtraRow.Controls.Add(_chkDelivery, 2, 0);
  _dtpDelivery.Anchor = AnchorStyles.Left | AnchorStyles.Right;
  _dtpDelivery.Margin = new Padding(0, 0, 10, 0);
  // The delivery date picker starts disabled.
  _dtpDelivery.Enabled = false;
  orderExtraRow.Controls.Add(_dtpDelivery, 4, 0);
  _pnlOrderExtra.Controls.Add(orderExtraRow);
  // The inner row, its host panel and its layout row height (set near the top of this method) all
  // follow _orderMode together.
  _pnlOrderExtra.Visible = _orderMode;

  _lstSuggestions.Dock = DockStyle.Fill;
  _pnlSuggestionsHost.Controls.Add(_lstSuggestions);

  _grid.Dock = DockStyle.Fill;
  _grid.ScrollBars = ScrollBars.Both;
  _pnlGridFrame.Controls.Add(_grid);
  // On every resize of the grid frame, EnsureBillingGridFillsFrame is run again against that
  // frame.
  _pnlGridFrame.SizeChanged += (_, _) => EnsureBillingGridFillsFrame(_pnlGridFrame);

  _tabsBills.Padding = new Point(10, 4);
  // OwnerDrawFixed stops the tabs from drawing their own text, so DrawBillTab must paint every
  // tab, both its background and its caption.
  _tabsBills.DrawMode = TabDrawMode.OwnerDrawFixed;
  _tabsBills.DrawItem += DrawBillTab;
  _tabsBills.SelectedIndexChanged += (_, _) => OnBillTabChanged();

  // Rows used: 0 tabs, 1 top row, 2 order extras, 6 catalog, 7 grid. Rows 3 to 5 are left empty at
  // zero height.
  _mainLayout.Controls.Add(_tabsBills, 0, 0);
  _mainLayout.Controls.Add(globalRow, 0, 1);
  _mainLayout.Controls.Add(_pnlOrderExtra, 0, 2);
  _mainLayout.Controls.Add(_categoryCatalog, 0, 6);
  _mainLayout.Controls.Add(_pnlGridFrame, 0, 7);
  return _mainLayout;
 }

 private void DrawBillTab(object? sender, DrawItemEventArgs e)
 {
  // Ignores draw requests whose index does not match an existing page, such as -1.
  if (e.Index < 0 || e.Index >= _tabsBills.TabPages.Count) return;
  var page = _tabsBills.TabPages[e.Index];
  var bounds = e.Bounds;
  var selected = _tabsBills.SelectedIndex == e.Index;
  // Colours cycle by tab index. With a four-colour palette, tab 5 uses palette entry 1 (5 % 4).
  var baseColor = BillTabPalette[e.Index % BillTabPalette.Length];
  // The selected tab uses the full palette colour; every other tab uses that colour lightened by
  // 0.25.
  using var brush = new SolidBrush(selected ? baseColor : ControlPaint.Light(baseColor, 0.25f));
  e.Graphics.FillRectangle(brush, bounds);
  using var textBrush = new SolidBrush(Color.White);
  // The selected tab caption is bold at 9 pt; other tabs use regular 8.5 pt. All captions are
  // drawn in white.
  using var font = new Font("Segoe UI", selected ? 9f : 8.5f, selected ? FontStyle.Bold : FontStyle.Regular);
  // Centres the caption both across and down the tab bounds.
  var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
  e.Graphics.DrawString(page.Text, font, textBrush, bounds, sf);
 }

 // ── Sidebar ──
 private void BuildPaymentSidebar()
 {
  // Docked top and auto-sized, so the table grows by one row height with each added row inside the
  // scroll panel. The two columns split the sidebar width 42:58 between captions and values.
  _sidebarTable = new TableLayoutPanel
  {
   Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2
  };
  _sidebarTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
  _sidebarTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
  // r is the next free row. Both local helpers capture it and advance it, so right after an
  // AddSidebarRow call, r - 1 is the row just added. The GetControlFromPosition calls below rely
  // on this to fetch that row's caption (column 0) and value (column 1).
  int r = 0;

  // "%" at index 0 becomes the default discount mode.
  _cmbDiscountMode.Items.AddRange(new object[] { "%", "Amount" });
  _cmbDiscountMode.SelectedIndex = 0;

  _pnlDiscHost.Height = 36;
  _pnlDiscHost.Margin = new Padding(0, 2, 0, 0);
  _sidebarDiscFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(1, 2, 1, 2) };
  // Keep discount controls compact so the value column doesn't overflow.
  _cmbDiscountMode.Width = 72;
  _numDiscount.Width = 96;
  // On each resize, FitHorizontalFlowChildDock is run again for the discount flow.
  _sidebarDiscFlow.SizeChanged += (_, _) => FitHorizontalFlowChildDock(_sidebarDiscFlow);
  _sidebarDiscFlow.Controls.Add(_cmbDiscountMode);
  _sidebarDiscFlow.Controls.Add(_numDiscount);
  _pnlDiscHost.Controls.Add(_sidebarDiscFlow);

  _pnlPaidHost.Height = 36;
  _pnlPaidHost.Margin = new Padding(0, 2, 0, 0);
  _numPaid.Dock = DockStyle.Fill;
  _pnlPaidHost.Controls.Add(_numPaid);

  // The grid's line-total column name doubles as this row's caption. These four tax rows and the
  // total are compact. The gstRowRef callbacks store each tax caption label in a field so the form
  // can reach it later.
  AddSidebarRow(ColLineTotal, _lblTotal, SidebarBand.Strong, true);
  AddSidebarRow("Taxable", _lblTaxable, SidebarBand.None, true, gstRowRef: g => _lblTaxableCaption = g);
  AddSidebarRow("CGST", _lblCgst, SidebarBand.None, true, gstRowRef: g => _lblCgstCaption = g);
  AddSidebarRow("SGST", _lblSgst, SidebarBand.None, true, gstRowRef: g => _lblSgstCaption = g);
  AddSidebarRow("IGST", _lblIgst, SidebarBand.None, true, gstRowRef: g => _lblIgstCaption = g);
  AddSidebarSectionHeader("Discount & charges");
  AddSidebarRow("Disc", _pnlDiscHost);
  AddSidebarRow("After discount", _lblAfterDiscount);
  // Single-line labels: remove the old max-width cap so payment charge is never clipped.
  _lblPaymentCharge.MaximumSize = System.Drawing.Size.Empty;
  AddSidebarRow("Pay mode fee", _lblPaymentCharge, SidebarBand.Info);
  _pnlShippingHost.Height = 36;
  _pnlShippingHost.Margin = new Padding(0, 2, 0, 0);
  _sidebarShipFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(1, 2, 1, 2) };
  _cmbShippingMode.Width = 110;
  _numShippingAmount.Width = 80;
  _sidebarShipFlow.SizeChanged += (_, _) => FitHorizontalFlowChildDock(_sidebarShipFlow);
  // Shipping modes are filled only while the combo is empty, so a second build does not add them
  // twice. The combo shows Label, reports Code, and starts on "Free".
  if (_cmbShippingMode.Items.Count == 0)
  {
   _cmbShippingMode.Items.Add(new ShippingModeItem("Free", "Free shipping"));
   _cmbShippingMode.Items.Add(new ShippingModeItem("Charge", "Courier charges apply"));
   _cmbShippingMode.DisplayMember = nameof(ShippingModeItem.Label);
   _cmbShippingMode.ValueMember = nameof(ShippingModeItem.Code);
   _cmbShippingMode.SelectedIndex = 0;
  }
  _sidebarShipFlow.Controls.Add(_cmbShippingMode);
  _sidebarShipFlow.Controls.Add(_numShippingAmount);
  _pnlShippingHost.Controls.Add(_sidebarShipFlow);
  AddSidebarRow("Shipping / Courier", _pnlShippingHost, SidebarBand.None);
  // The cells of the row just added (r - 1). The value cell is the shipping host panel itself.
  // GetControlFromPosition returns null for an empty cell, which is why each use below is
  // null-checked.
  _rowShippingCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowShippingValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  if (_rowShippingCaption != null) _rowShippingCaption.Visible = false;
  if (_rowShippingValue != null) _rowShippingValue.Visible = false;
  // The shipping row starts hidden, and its amount box starts disabled.
  _numShippingAmount.Enabled = false;
  _txtRemarks.Dock = DockStyle.Fill;
  _pnlRemarksHost.Controls.Add(_txtRemarks);
  AddSidebarRow("Remarks", _pnlRemarksHost);
  _rowRemarksCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowRemarksValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  if (_rowRemarksCaption != null) _rowRemarksCaption.Visible = false;
  if (_rowRemarksValue != null) _rowRemarksValue.Visible = false;
  AddSidebarRow("Round off", _lblRoundOff);
  _rowRoundOffCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowRoundOffValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  if (_rowRoundOffCaption != null) _rowRoundOffCaption.Visible = false;
  if (_rowRoundOffValue != null) _rowRoundOffValue.Visible = false;
  AddSidebarRow("Previous balance", _lblPreviousBalance, SidebarBand.Warn);
  _rowPreviousBalanceCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowPreviousBalanceValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  // The previous-balance caption gets a red tint; the pattern match applies it only when that cell
  // holds a Label.
  if (_rowPreviousBalanceCaption is Label pbCap)
   pbCap.ForeColor = Color.FromArgb(220, 90, 90);
  AddSidebarRow("Grand total", _lblGrandTotal, SidebarBand.InfoStrong);
  AddSidebarRow("Product count/total", _lblProductCountSummary);
  _rowProductCountCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowProductCountValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  AddSidebarRow("Total to pay", _lblTotalToPay, SidebarBand.InfoStrong);
  _rowTotalToPayCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowTotalToPayValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  // Previous balance and total to pay are built but hidden. The product-count row is handled by
  // UpdateProductCountRowVisibility instead.
  if (_rowPreviousBalanceCaption != null) _rowPreviousBalanceCaption.Visible = false;
  if (_rowPreviousBalanceValue != null) _rowPreviousBalanceValue.Visible = false;
  if (_rowTotalToPayCaption != null) _rowTotalToPayCaption.Visible = false;
  if (_rowTotalToPayValue != null) _rowTotalToPayValue.Visible = false;
  UpdateProductCountRowVisibility();

  AddSidebarSectionHeader("Payment");
  AddSidebarRow("Paid", _pnlPaidHost);
  _rowPaidCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowPaidValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  _pnlCollectedHost.Height = 36;
  _pnlCollectedHost.Margin = new Padding(0, 2, 0, 0);
  _numCollected.Dock = DockStyle.Fill;
  _pnlCollectedHost.Controls.Add(_numCollected);
  AddSidebarRow("Collected", _pnlCollectedHost);
  _rowCollectedCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowCollectedValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  // The Collected row is shown only in order mode.
  if (_rowCollectedCaption != null) _rowCollectedCaption.Visible = _orderMode;
  if (_rowCollectedValue != null) _rowCollectedValue.Visible = _orderMode;
  // With combined Paid/Collected in order mode, the payment-total Paid row is redundant.
  if (_orderMode)
  {
   if (_rowPaidCaption != null) _rowPaidCaption.Visible = false;
   if (_rowPaidValue != null) _rowPaidValue.Visible = false;
  }
  AddSidebarRow("Balance", _lblBalance, SidebarBand.Strong);
  AddSidebarRow("Advance (extra)", _lblOverpayAdvance);
  _rowOverpayAdvanceCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowOverpayAdvanceValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  if (_rowOverpayAdvanceCaption != null) _rowOverpayAdvanceCaption.Visible = false;
  if (_rowOverpayAdvanceValue != null) _rowOverpayAdvanceValue.Visible = false;
  AddSidebarSectionHeader("Bill options");
  AddSidebarRow("Use advance", _chkUseAdvance);
  _rowUseAdvanceCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowUseAdvanceValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  if (_rowUseAdvanceCaption != null) _rowUseAdvanceCaption.Visible = false;
  if (_rowUseAdvanceValue != null) _rowUseAdvanceValue.Visible = false;
  AddSidebarRow("Credit", _chkCredit);
  AddSidebarRow("IGST", _chkUseIgstOnBill);
  _rowIgstOptionCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowIgstOptionValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  _pnlGstMode.AutoSizeMode = AutoSizeMode.GrowAndShrink;
  // The three GST-mode radio buttons share this flow panel, which makes them mutually exclusive.
  // They are stacked vertically, with inclusive selected by default.
  var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Padding = new Padding(0, 2, 0, 0) };
  _rbGstInclusive.Checked = true;
  flow.Controls.Add(_rbGstInclusive);
  flow.Controls.Add(_rbGstExclusive);
  flow.Controls.Add(_rbGstWithout);
  _pnlGstMode.Controls.Add(flow);
  AddSidebarRow("GST calc", _pnlGstMode);
  _rowGstCalcCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowGstCalcValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  // Pay mode is one of the rows this method leaves visible.
  AddSidebarRow("Pay mode", _cmbPay);
  AddSidebarRow("Mode of delivery", _cmbDelivery);
  _rowDeliveryCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowDeliveryValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  if (_rowDeliveryCaption != null) _rowDeliveryCaption.Visible = false;
  if (_rowDeliveryValue != null) _rowDeliveryValue.Visible = false;
  AddSidebarRow("Referred by", _cmbReferredBy);
  _rowReferredByCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowReferredByValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  if (_rowReferredByCaption != null) _rowReferredByCaption.Visible = false;
  if (_rowReferredByValue != null) _rowReferredByValue.Visible = false;
  AddSidebarRow("Coupon plan", _cmbReferralPlan);
  _rowReferralPlanCaption = _sidebarTable.GetControlFromPosition(0, r - 1);
  _rowReferralPlanValue = _sidebarTable.GetControlFromPosition(1, r - 1);
  if (_rowReferralPlanCaption != null) _rowReferralPlanCaption.Visible = false;
  if (_rowReferralPlanValue != null) _rowReferralPlanValue.Visible = false;

  // A final 24 px row of empty labels leaves some space below the last option at the bottom of the
  // scroll area. It also advances r, so the counter still points past every row.
  _sidebarTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
  _sidebarTable.Controls.Add(new Label { Text = string.Empty }, 0, r);
  _sidebarTable.Controls.Add(new Label { Text = string.Empty }, 1, r);
  r++;

  // Only after this is the filled table placed in the sidebar's scroll panel.
  _pnlSidebarScroll.Controls.Add(_sidebarTable);

  // Auto-hide pin button. Click toggles auto-hide.
  _btnCollapseSidebar.FlatAppearance.BorderSize = 0;
  _btnCollapseSidebar.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 255, 255, 255);
  _toolTip.SetToolTip(_btnCollapseSidebar, "Auto Hide");
  // Each click passes the opposite of the current collapsed state to SetSidebarCollapsed. The pin
  // image is painted by DrawAutoHidePinButton.
  _btnCollapseSidebar.Click += (_, _) => SetSidebarCollapsed(!_sidebarCollapsed);
  _btnCollapseSidebar.Paint += DrawAutoHidePinButton;

  // The title host holds the sidebar title and the collapse button. The sidebar panel then gets
  // the scroll area and the title host.
  _pnlSidebarTitleHost.Controls.Add(_lblSidebarTitle);
  _pnlSidebarTitleHost.Controls.Add(_btnCollapseSidebar);
  _pnlPaymentSidebar.Controls.Add(_pnlSidebarScroll);
  _pnlPaymentSidebar.Controls.Add(_pnlSidebarTitleHost);

  // One caption/value row at row r; compact rows (the tax breakdown) sit closer together.
  void AddSidebarRow(string caption, Control value, SidebarBand band = SidebarBand.None, bool compact = false, Action<Label>? gstRowRef = null)
  {
   // Compact rows use 1 px top and bottom margins instead of 4. The caption and its value share
   // the same margin, so they line up vertically.
   var margin = compact ? new Padding(2, 1, 2, 1) : new Padding(2, 4, 2, 4);
   var label = new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left, Margin = margin };
   value.Margin = margin;
   // Label values are anchored right so amounts line up on the right edge; any other control fills
   // its whole cell.
   if (value is Label)
    value.Anchor = AnchorStyles.Right;
   else
    value.Dock = DockStyle.Fill;
   // An AutoSize row style is added for every row placed, which keeps the row styles in step with
   // r.
   _sidebarTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
   _sidebarTable.Controls.Add(label, 0, r);
   _sidebarTable.Controls.Add(value, 1, r);
   r++;
   // Each row is recorded in both lists, the second one with its band. The callback then hands the
   // new caption label back to the caller.
   _sidebarRows.Add((label, value));
   _sidebarStyledRows.Add((label, value, band));
   gstRowRef?.Invoke(label);
  }

  void AddSidebarSectionHeader(string text)
  {
   // The header spans both columns. Its 10 px top margin separates it from the previous section.
   // It is recorded in _sidebarSections so all headers can be hidden together.
   var header = new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(2, 10, 2, 2) };
   _sidebarTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
   _sidebarTable.Controls.Add(header, 0, r);
   _sidebarTable.SetColumnSpan(header, 2);
   r++;
   _sidebarSections.Add(header);
  }
 }
}
