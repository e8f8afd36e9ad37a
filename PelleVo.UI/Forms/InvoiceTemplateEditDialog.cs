/*
 * Builds a modal WinForms editor for a sales-invoice print template: a split container holds five
 * tabs of inputs and grids on the left and a WebView2 live preview on the right. After the form is
 * shown, LoadAsync loads per-business custom product columns, then either an existing template
 * fetched by id or the server's default body, and ApplyBody copies the template JSON into the
 * controls while previews are suppressed. Edits to wired controls restart a 350 ms debounce timer.
 * Each tick posts BuildBodyJson's output to the preview endpoint and shows the returned HTML.
 * SaveAsync sends that same body with name, paper size, orientation and active flag by PUT for an
 * existing id or POST for a new one. The text-section list box is paired index for index with a
 * list of raw block JSON, and the Terms checkbox and terms-like blocks are kept in step under a
 * guard flag.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using Microsoft.Web.WebView2.WinForms;

namespace PelleVo.UI.Forms;

/// <summary>
/// The dialog's outcome is DialogResult.OK after a successful save and Cancel otherwise, so a
/// caller can tell from ShowDialog whether the template changed.
/// </summary>
public sealed class InvoiceTemplateEditDialog : Form
{
    /// <summary>
    /// Client for every server call here. SetBearerToken is called with the session token before
    /// each request, so a token refreshed while the dialog is open is picked up.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Template id being edited. A null value or any value of zero or less means a new template:
    /// the title, the load path and the save verb all branch on "_id is &gt; 0".
    /// </summary>
    private readonly long? _id;
    /// <summary>
    /// Left panel is the tab editor and right panel is the preview. The minimum sizes and the
    /// splitter position are managed by ApplySafeSplitterDistance.
    /// </summary>
    private readonly SplitContainer _split;
    /// <summary>
    /// Set to whether the preview's CoreWebView2 exists after each WebView2 initialisation attempt.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// While true, SchedulePreview and ApplyTermsVisibilityFromCheckbox return at once. LoadAsync
    /// raises it so that filling dozens of controls does not queue dozens of previews or rewrite
    /// text blocks mid-load.
    /// </summary>
    private bool _suppressPreview;
    /// <summary>
    /// Created on first use by SchedulePreview and reused afterwards. Restarting it on every change
    /// collapses a burst of edits into one preview request.
    /// </summary>
    private System.Windows.Forms.Timer? _debounce;
    /// <summary>
    /// Business whose custom columns are offered. It is first taken from the constructor argument
    /// or the session, then replaced by the loaded template's own BusinessId when that id is
    /// positive.
    /// </summary>
    private long _templateBusinessId;

    // Add-only column definitions. Existing ids are frozen — never rename or remove.
    private static readonly (string Id, string Label)[] BuiltInColumnDefs =
    {
        ("sno", "S.No"),
        ("product", "Product"),
        ("hsn", "HSN"),
        ("batch", "Batch"),
        ("expiry", "Expiry"),
        ("qty", "Qty"),
        ("freeQty", "Free Qty"),
        ("unit", "UoM"),
        ("mrp", "MRP"),
        ("rate", "Selling Price"),
        ("discount", "Discount"),
        ("tax", "Tax"),
        ("sgstPct", "SGST %"),
        ("cgstPct", "CGST %"),
        ("igstPct", "IGST %"),
        ("sgstAmt", "SGST amount"),
        ("cgstAmt", "CGST amount"),
        ("igstAmt", "IGST amount"),
        ("amount", "Amount"),
    };

    /// <summary>
    /// Per-dialog working list of selectable product columns: a copy of the built-in definitions
    /// plus custom columns from the server or from the loaded template. The grid only shows ids
    /// found in this list.
    /// </summary>
    private List<(string Id, string Label)> _columnDefs = BuiltInColumnDefs.ToList();

    /// <summary>
    /// Rows of the "Bill totals" grid. The tax_ prefix keeps these ids apart from product columns,
    /// and both ApplyBody and BuildBodyJson skip tax_ ids when handling product columns. DefaultOn
    /// is the initial tick of the Show checkbox.
    /// </summary>
    private static readonly (string Id, string Label, bool DefaultOn)[] TaxSummaryDefs =
    {
        ("tax_subTotal", "Sub Total (bill totals)", true),
        ("tax_discount", "Discount (bill totals)", true),
        ("tax_taxable", "Taxable Amount (bill totals)", true),
        ("tax_cgst", "CGST (bill totals)", true),
        ("tax_sgst", "SGST (bill totals)", true),
        ("tax_igst", "IGST (bill totals)", true),
        ("tax_totalGst", "Total GST (bill totals)", true),
        ("tax_roundOff", "Round Off (bill totals)", true),
        ("tax_shippingCharges", "Shipping / Courier charges (bill totals)", true),
        ("tax_remarks", "Remarks (bill totals)", true),
        ("tax_grandTotal", "Grand Total (bill totals)", true),
        ("tax_previousBalance", "Previous balance (bill totals)", true),
        ("tax_totalToPay", "Total to pay (bill totals)", true),
    };

    /// <summary>
    /// Pixel widths used when a column has no saved width. Lookups ignore case. Because the
    /// dictionary is static, custom-column widths added by LoadCustomColumnsForBusinessAsync remain
    /// for later dialogs in the same process. Ids missing here fall back to 56 in
    /// DefaultColumnWidth.
    /// </summary>
    private static readonly Dictionary<string, int> DefaultColumnWidths = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sno"] = 36,
        ["product"] = 200,
        ["hsn"] = 52,
        ["batch"] = 52,
        ["expiry"] = 52,
        ["qty"] = 40,
        ["freeQty"] = 36,
        ["unit"] = 36,
        ["mrp"] = 52,
        ["rate"] = 48,
        ["discount"] = 44,
        ["tax"] = 44,
        ["sgstPct"] = 44,
        ["cgstPct"] = 44,
        ["igstPct"] = 44,
        ["sgstAmt"] = 56,
        ["cgstAmt"] = 56,
        ["igstAmt"] = 56,
        ["amount"] = 60,
    };

    /// <summary>
    /// The constructor only builds and wires the UI; no template data is fetched here. Loading
    /// waits until Shown, so the controls hold their field-initialiser defaults until LoadAsync
    /// finishes.
    /// </summary>
    public InvoiceTemplateEditDialog(DorreViaApiClient api, long? id, long? templateBusinessId = null)
    {
        _api = api;
        _id = id;
        // An explicit templateBusinessId wins. Otherwise the session business is used when it is
        // positive, and 0 means no business filter when custom columns are requested.
        _templateBusinessId = templateBusinessId.HasValue
            ? templateBusinessId.Value
            : SessionContext.BusinessId > 0
                ? SessionContext.BusinessId
                : 0;
        // Both null and a non-positive id count as "Add", which matches the branching in LoadAsync
        // and SaveAsync.
        Text = id is > 0 ? "Edit Bill design (Sales Invoice)" : "Add Bill design (Sales Invoice)";
        Width = 1480;
        Height = 920;
        StartPosition = FormStartPosition.CenterParent;

        _cmbPaper.Items.AddRange(new object[] { "A4", "A5", "80mm", "58mm" });
        // Index 1 selects "A5" as the paper default, matching the "A5" fallback used by
        // BuildBodyJson and SelectCombo.
        _cmbPaper.SelectedIndex = 1;
        _cmbOrient.Items.AddRange(new object[] { "Portrait", "Landscape" });
        _cmbOrient.SelectedIndex = 0;
        _cmbLayout.Items.AddRange(new object[] { "classic", "modern", "receipt" });
        _cmbLayout.SelectedIndex = 0;
        _cmbCashierName.Items.AddRange(new object[] { "Display name", "Login name" });
        _cmbCashierName.SelectedIndex = 0;
        _cmbLogoPos.Items.AddRange(new object[] { "left", "right" });
        _cmbLogoPos.SelectedIndex = 0;
        foreach (var font in new[] { "Noto Sans Tamil", "Nirmala UI", "Arial", "Calibri", "Verdana", "Tahoma", "Times New Roman", "Georgia", "Segoe UI" })
        {
            _cmbFont.Items.Add(font);
        }

        _cmbFont.SelectedIndex = 0;

        // The column grid must exist before ResetProductColumnsToDefaults runs inside
        // InitColumnGrid. Both grids are filled here with built-in rows, so they show content
        // before any server data arrives.
        InitColumnGrid();
        InitTaxGrid();

        // Move up and Move down swap the current grid row with its neighbour. Moves past either
        // end are ignored in MoveProductColumn.
        _btnColUp.Click += (_, _) => MoveProductColumn(-1);
        _btnColDown.Click += (_, _) => MoveProductColumn(1);

        // Local factory for the scrolling tab pages, so long forms can scroll inside a tab.
        TabPage Page(string title) => new(title)
        {
            AutoScroll = true,
            Padding = new Padding(10, 8, 10, 8),
        };

        // Local factory for a two-column label/control form: a fixed 190 px label column and a
        // control column that takes the remaining width. Add appends one row at a time to it.
        TableLayoutPanel NewForm()
        {
            var t = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Top, Padding = new Padding(4) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return t;
        }

        // Panel1 is fixed so that resizing the dialog grows or shrinks the preview, not the
        // editor. The small minimum sizes here are raised later by ApplySafeSplitterDistance once
        // the real client width is known.
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            FixedPanel = FixedPanel.Panel1,
            Panel1MinSize = 50,
            Panel2MinSize = 50,
        };
        var leftHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        var tabs = new TabControl { Dock = DockStyle.Fill };

        var pBasic = Page("Basic");
        var pContent = Page("Header & text");
        var pStyle = Page("Colors & font");
        var pSections = Page("Sections");
        var pTable = Page("Columns & text");
        tabs.TabPages.AddRange(new TabPage[] { pBasic, pContent, pStyle, pSections, pTable });

        var basic = NewForm();
        Add(basic, "Design name", _txtName);
        Add(basic, "Description (optional)", _txtDesc);
        Add(basic, "Page size", _cmbPaper);
        Add(basic, "Orientation", _cmbOrient);
        Add(basic, "Layout style", _cmbLayout);
        Add(basic, "Active", _chkActive);
        Add(basic, "Margin top (mm)", _mTop);
        Add(basic, "Margin bottom (mm)", _mBottom);
        Add(basic, "Margin left (mm)", _mLeft);
        Add(basic, "Margin right (mm)", _mRight);
        Add(basic, "Border radius", _borderRadius);
        pBasic.Controls.Add(basic);

        var content = NewForm();
        Add(content, "Logo", _chkLogo);
        Add(content, "Logo position", _cmbLogoPos);
        Add(content, "Logo width", _logoW);
        Add(content, "Tagline text", _txtTagline);
        Add(content, "Bill title text (Sales Invoice)", _txtInvoiceTitle);
        Add(content, "Show bill title", _chkTitle);
        Add(content, "Type label text", _txtTypeLabel);
        Add(content, "Show type label", _chkTypeLabel);
        Add(content, "Watermark", _txtWatermark);
        Add(content, "Show Mode of Delivery", _chkShowModeOfDelivery);
        Add(content, "Show cashier name", _chkShowCashier);
        Add(content, "Cashier shows", _cmbCashierName);
        Add(content, "Show Ship to / Ship from", _chkShipToFrom);
        Add(content, "Ship to label", _txtShipToLabel);
        Add(content, "Ship from label", _txtShipFromLabel);
        Add(content, "Show Terms", _chkShowTerms);
        pContent.Controls.Add(content);

        var style = NewForm();
        Add(style, "Font", _cmbFont);
        Add(style, "Base font size", _baseFont);
        Add(style, "Title font size", _titleFont);
        Add(style, "Header color", _clrHeader);
        Add(style, "Title color", _clrTitle);
        Add(style, "Table header bg", _clrTableBg);
        Add(style, "Table header fg", _clrTableFg);
        Add(style, "Border color", _clrBorder);
        Add(style, "Grand total bg", _clrGrandBg);
        Add(style, "Section line color", _clrSectionLine);
        pStyle.Controls.Add(style);

        var left = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        var right = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        // Section toggles in the left column map to the "visible" flag of each section in
        // BuildBodyJson. The footer-related toggles in the right column map to fields of the
        // "footer" section.
        foreach (var cb in new[] { _chkHeader, _chkTitle, _chkTypeLabel, _chkInfo, _chkTable, _chkWords, _chkTax, _chkFooter })
        {
            left.Controls.Add(cb);
        }

        foreach (var cb in new[] { _chkShowUpiQr, _chkShowBank, _chkShowSignature, _chkShowTerms })
        {
            right.Controls.Add(cb);
        }

        var col = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Top, Padding = new Padding(4) };
        col.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        col.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        col.Controls.Add(left, 0, 0);
        col.Controls.Add(right, 1, 0);
        pSections.Controls.Add(col);

        var texts = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top };
        texts.Controls.Add(new Label
        {
            Text = "Custom lines on the bill (e.g. MEN'S / WOMEN'S category line, Terms & Conditions). "
                   + "Select a row, then Edit to change text, or Show/Hide. Drag to reorder.",
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            Padding = new Padding(0, 0, 0, 4),
        }, 0, 0);
        texts.Controls.Add(_textBlocks, 0, 1);
        var textButtons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        var btnTextAdd = new Button { Text = "Add text section", AutoSize = true };
        var btnTextEdit = new Button { Text = "Edit text", AutoSize = true };
        var btnTextVis = new Button { Text = "Show / Hide", AutoSize = true };
        var btnTextDel = new Button { Text = "Remove", AutoSize = true };
        var btnTextUp = new Button { Text = "^", AutoSize = true, MinimumSize = new Size(36, 28) };
        var btnTextDown = new Button { Text = "v", AutoSize = true, MinimumSize = new Size(36, 28) };
        btnTextAdd.Click += (_, _) => AddTextBlock();
        btnTextEdit.Click += (_, _) => EditTextBlock();
        btnTextVis.Click += (_, _) => ToggleTextBlockVisible();
        btnTextDel.Click += (_, _) => RemoveTextBlock();
        btnTextUp.Click += (_, _) => MoveTextBlock(-1);
        btnTextDown.Click += (_, _) => MoveTextBlock(1);
        textButtons.Controls.AddRange(new Control[] { btnTextAdd, btnTextEdit, btnTextVis, btnTextDel, btnTextUp, btnTextDown });
        texts.Controls.Add(textButtons, 0, 2);
        // Drag reordering and double-click editing of text sections are hooked here, and the list
        // box itself already has AllowDrop set.
        WireTextBlockDragDrop();
        // Ticking or clearing "Show Terms" sets visibility on every terms-like text block. The
        // reverse sync goes through SyncTermsCheckboxFromBlocks under _suppressTermsSync.
        _chkShowTerms.CheckedChanged += (_, _) => ApplyTermsVisibilityFromCheckbox();

        var tableTab = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top };
        tableTab.Controls.Add(new Label
        {
            Text = "Product table columns - Print order is the row order (use Move up/down). "
                   + "Width applies to invoice print.",
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            Padding = new Padding(0, 0, 0, 4),
        }, 0, 0);
        tableTab.Controls.Add(_colGrid, 0, 1);
        var gridButtons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        gridButtons.Controls.Add(_btnColUp);
        gridButtons.Controls.Add(_btnColDown);
        tableTab.Controls.Add(gridButtons, 0, 2);

        var tables = NewForm();
        Add(tables, "Text on bill", texts, tall: true);
        Add(tables, "Product columns", tableTab, tall: true);
        Add(tables, "Bill totals (below table)", _taxGrid, tall: true);
        pTable.Controls.Add(tables);

        leftHost.Controls.Add(tabs);
        _split.Panel1.Controls.Add(leftHost);

        var rightHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        rightHost.Controls.Add(_preview);
        var previewCaption = new Label
        {
            Text = "Live preview",
            Dock = DockStyle.Top,
            Height = 24,
            Font = new Font(Font, FontStyle.Bold),
        };
        rightHost.Controls.Add(previewCaption);
        _split.Panel2.Controls.Add(rightHost);

        // DialogResult.None keeps a click from closing the dialog before the asynchronous save
        // finishes. SaveAsync sets OK and closes only after the server accepts the payload.
        var btnSave = new Button { Text = "Save Bill design", DialogResult = DialogResult.None };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the MessageBox calls
        // and Close in SaveAsync need.
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);
        var footer = Helpers.DialogChromeHelper.BuildStandardFooter(btnSave, btnCancel);
        btnSave.MaximumSize = new Size(180, 40);
        btnSave.Width = 150;

        Controls.Add(footer);
        Controls.Add(_split);
        footer.BringToFront();

        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        // The splitter is re-fitted on first load and on every resize, because its limits depend
        // on the current client width.
        Load += (_, _) => ApplySafeSplitterDistance();
        SizeChanged += (_, _) => ApplySafeSplitterDistance();

        // Hooks each control's change event to SchedulePreview according to the control's type.
        // TextChanged is hooked for every control, so a control can schedule from more than one
        // event; the debounce merges these into one refresh.
        void Wire(Control c)
        {
            c.TextChanged += (_, _) => SchedulePreview();
            if (c is CheckBox cb)
            {
                cb.CheckedChanged += (_, _) => SchedulePreview();
            }

            if (c is ComboBox cmb)
            {
                cmb.SelectedIndexChanged += (_, _) => SchedulePreview();
            }

            if (c is NumericUpDown nud)
            {
                nud.ValueChanged += (_, _) => SchedulePreview();
            }

            if (c is CheckedListBox checks)
            {
                checks.ItemCheck += (_, _) => BeginInvoke(new Action(SchedulePreview));
            }

            if (c is DataGridView grid)
            {
                grid.CellValueChanged += (_, _) => SchedulePreview();
                // A checkbox cell in a DataGridView does not raise CellValueChanged until its edit
                // is committed. Committing as soon as the cell becomes dirty makes ticking "Show"
                // refresh the preview straight away instead of when focus leaves the cell.
                grid.CurrentCellDirtyStateChanged += (_, _) =>
                {
                    if (grid.IsCurrentCellDirty)
                    {
                        grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                    }
                };
            }

            if (c is ColorPickerRow colorRow)
            {
                // ColorPickerRow raises this after hex text edits and after the colour dialog, so
                // both paths refresh the preview.
                colorRow.ColorChanged += SchedulePreview;
            }
        }

        // Controls left out of this list do not trigger a preview on change. Among the constructed
        // controls, _chkShowCashier, _cmbCashierName and the text-section list are absent.
        // Text-section changes call SchedulePreview directly.
        foreach (Control c in new Control[] { _txtName, _txtDesc, _cmbPaper, _cmbOrient, _cmbLayout, _chkActive, _mTop, _mBottom, _mLeft, _mRight, _borderRadius, _chkLogo, _cmbLogoPos, _logoW, _txtTagline, _txtInvoiceTitle, _txtTypeLabel, _txtWatermark, _cmbFont, _baseFont, _titleFont, _clrHeader, _clrTitle, _clrTableBg, _clrTableFg, _clrBorder, _clrGrandBg, _clrSectionLine, _chkShowUpiQr, _chkShowBank, _chkShowSignature, _chkShowModeOfDelivery, _chkShipToFrom, _txtShipToLabel, _txtShipFromLabel, _chkShowTerms, _chkHeader, _chkTitle, _chkTypeLabel, _chkInfo, _chkTable, _chkWords, _chkTax, _chkFooter, _colGrid, _taxGrid })
        {
            Wire(c);
        }

        // BeginInvoke queues the WebView2 start-up and data load behind the first paint. The
        // returned task is discarded, so its exceptions are caught inside
        // InitPreviewAfterShowAsync and its callees.
        Shown += (_, _) =>
        {
            // Show grid first — never block on WebView2 preview (new PC / WebView2 runtime).
            BeginInvoke(new Action(() => _ = InitPreviewAfterShowAsync()));
        };
    }

    /// <summary>
    /// Initialises the preview browser and then loads template data. The data load runs whether or
    /// not WebView2 started, so the editor still works without a preview.
    /// </summary>
    private async Task InitPreviewAfterShowAsync()
    {
        // The dialog can be closed before this queued callback runs. The check is repeated after
        // the await for the same reason.
        if (IsDisposed)
        {
            return;
        }

        // Runs again here because the first layout pass may have happened before the client width
        // was usable.
        ApplySafeSplitterDistance();
        try
        {
            // Any failure, for example a missing WebView2 runtime, leaves _ready false.
            // RefreshPreviewAsync then returns early because CoreWebView2 stays null.
            await WebView2Host.EnsureAsync(_preview).ConfigureAwait(true);
            _ready = _preview.CoreWebView2 is not null;
        }
        catch
        {
            _ready = false;
        }

        if (!IsDisposed)
        {
            await LoadAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// WinForms can throw transiently when SplitterDistance is set while MinimumSize
    /// or client size is not ready (single monitor / first layout pass).
    /// </summary>
    private void ApplySafeSplitterDistance()
    {
        try
        {
            // Below 120 px there is no room to place both panels, so the method waits for a later
            // SizeChanged.
            var width = _split.ClientSize.Width;
            if (width < 120)
            {
                return;
            }

            // Preferred minimums: 360 px for the editor and 420 px for the preview.
            var panel1Min = 360;
            var panel2Min = 420;
            var splitterWidth = _split.SplitterWidth;
            // Worked example with a 1000 px client and a 4 px splitter: required = 360+420+4+4 =
            // 788, so the minimums stay. maxDistance = 1000-4-420 = 576 and minDistance = 360, so
            // the first placement is Clamp(460, 360, 576) = 460.
            var required = panel1Min + panel2Min + splitterWidth + 4;
            if (width < required)
            {
                // Narrow case with a 600 px client and a 4 px splitter: panel1Min = max(80, 200) =
                // 200 and panel2Min = max(80, 600-200-4-4) = 392. That gives maxDistance = 204 and
                // minDistance = 200, so the splitter lands at 204.
                panel1Min = Math.Max(80, width / 3);
                panel2Min = Math.Max(80, width - panel1Min - splitterWidth - 4);
            }

            _split.Panel1MinSize = panel1Min;
            _split.Panel2MinSize = panel2Min;

            // SplitterDistance must lie between Panel1MinSize and width minus splitter minus
            // Panel2MinSize, or WinForms throws. An empty range returns without touching the
            // splitter.
            var maxDistance = width - splitterWidth - _split.Panel2MinSize;
            var minDistance = _split.Panel1MinSize;
            if (maxDistance < minDistance)
            {
                return;
            }

            // The first successful call places the splitter at 460 px. Later calls only pull it
            // back inside the valid range, which keeps a position the user dragged to.
            if (!_splitDistanceApplied)
            {
                _split.SplitterDistance = Math.Clamp(460, minDistance, maxDistance);
                _splitDistanceApplied = true;
            }
            else
            {
                var current = _split.SplitterDistance;
                if (current < minDistance || current > maxDistance)
                {
                    _split.SplitterDistance = Math.Clamp(current, minDistance, maxDistance);
                }
            }
        }
        catch (InvalidOperationException)
        {
            // Panel ranges not initialized yet; layout will re-apply on SizeChanged/Shown.
        }
        catch (ArgumentOutOfRangeException)
        {
        }
    }

    /// <summary>
    /// Set once the initial 460 px placement has succeeded.
    /// </summary>
    private bool _splitDistanceApplied;
    /// <summary>
    /// Guard used while the code itself changes the Terms checkbox. While it is true, the
    /// CheckedChanged handler does not push visibility back into the text blocks.
    /// </summary>
    private bool _suppressTermsSync;

    private readonly TextBox _txtName = WideText(420);
    private readonly TextBox _txtDesc = WideText(420);
    private readonly ComboBox _cmbPaper = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly ComboBox _cmbOrient = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly CheckBox _chkActive = new() { Text = "Active", Checked = true, AutoSize = true };
    /// <summary>
    /// Page margins in millimetres, 0–40, default 8. ApplyBody clamps loaded values into this range
    /// through Clamp.
    /// </summary>
    private readonly NumericUpDown _mTop = Num(0, 40, 8);
    private readonly NumericUpDown _mBottom = Num(0, 40, 8);
    private readonly NumericUpDown _mLeft = Num(0, 40, 8);
    private readonly NumericUpDown _mRight = Num(0, 40, 8);
    /// <summary>
    /// Corner radius in pixels, saved as borderRadiusPx.
    /// </summary>
    private readonly NumericUpDown _borderRadius = Num(0, 40, 0);
    private readonly CheckBox _chkLogo = new() { Text = "Show company logo", Checked = true, AutoSize = true };
    private readonly ComboBox _cmbLogoPos = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    /// <summary>
    /// Logo width in pixels, 24–200, default 72.
    /// </summary>
    private readonly NumericUpDown _logoW = Num(24, 200, 72);
    private readonly TextBox _txtWatermark = WideText(420);
    private readonly ComboBox _cmbFont = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    /// <summary>
    /// Base and title font sizes in pixels, 7–24 and 8–36 respectively.
    /// </summary>
    private readonly NumericUpDown _baseFont = Num(7, 24, 11);
    private readonly NumericUpDown _titleFont = Num(8, 36, 16);
    /// <summary>
    /// These defaults match the fallbacks ApplyBody uses when the "colors" object exists but a key
    /// is missing. If "colors" is absent, the pickers simply keep these values.
    /// </summary>
    private readonly ColorPickerRow _clrHeader = new("#0D1E4D");
    private readonly ColorPickerRow _clrTitle = new("#0D1E4D");
    private readonly ColorPickerRow _clrTableBg = new("#0D1E4D");
    private readonly ColorPickerRow _clrTableFg = new("#FFFFFF");
    private readonly ColorPickerRow _clrBorder = new("#333333");
    private readonly ColorPickerRow _clrGrandBg = new("#F5F7FA");
    private readonly ColorPickerRow _clrSectionLine = new("#1F6B4A");
    private readonly ComboBox _cmbLayout = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly CheckBox _chkShowUpiQr = new() { Text = "Show payment QR (Settings → Print UPI QR still required)", Checked = true, AutoSize = true };
    private readonly CheckBox _chkShowBank = new() { Text = "Show bank details", Checked = true, AutoSize = true };
    private readonly CheckBox _chkShowSignature = new() { Text = "Show signature section (right of bank details)", Checked = true, AutoSize = true };
    private readonly CheckBox _chkShowModeOfDelivery = new() { Text = "Show Mode of Delivery on invoice", Checked = false, AutoSize = true };
    private readonly CheckBox _chkShowCashier = new() { Text = "Show cashier name (Thermal POS Receipt)", Checked = true, AutoSize = true };
    private readonly ComboBox _cmbCashierName = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly CheckBox _chkShipToFrom = new() { Text = "Show Ship to / Ship from (above product table)", Checked = false, AutoSize = true };
    private readonly TextBox _txtShipToLabel = WideText(420);
    private readonly TextBox _txtShipFromLabel = WideText(420);
    private readonly TextBox _txtTagline = WideText(420);
    private readonly TextBox _txtInvoiceTitle = WideText(420);
    private readonly TextBox _txtTypeLabel = WideText(420);
    private readonly CheckBox _chkHeader = new() { Text = "Company header", Checked = true, AutoSize = true };
    private readonly CheckBox _chkTitle = new() { Text = "Show invoice title", Checked = true, AutoSize = true };
    private readonly CheckBox _chkTypeLabel = new() { Text = "Show type label (e.g. Original for Recipient)", Checked = true, AutoSize = true };
    private readonly CheckBox _chkInfo = new() { Text = "Invoice info", Checked = true, AutoSize = true };
    private readonly CheckBox _chkTable = new() { Text = "Product table", Checked = true, AutoSize = true };
    private readonly CheckBox _chkWords = new() { Text = "Amount in words", Checked = true, AutoSize = true };
    private readonly CheckBox _chkTax = new() { Text = "Tax summary", Checked = true, AutoSize = true };
    private readonly CheckBox _chkFooter = new() { Text = "Footer", Checked = true, AutoSize = true };
    /// <summary>
    /// Starts unchecked. ApplyBody sets it from the loaded text blocks and the footer's showTerms
    /// flag.
    /// </summary>
    private readonly CheckBox _chkShowTerms = new() { Text = "Show Terms & Conditions (text section + legacy footer)", AutoSize = true };
    /// <summary>
    /// One row per text section, showing the summary text from DescribeTextBlock.
    /// </summary>
    private readonly ListBox _textBlocks = new() { Width = 440, Height = 168, IntegralHeight = false, AllowDrop = true };
    /// <summary>
    /// Raw JSON of each text section, kept at the same index as its row in _textBlocks. Every add,
    /// remove, move and drop changes both lists together.
    /// </summary>
    private readonly List<string> _textBlockJson = new();
    /// <summary>
    /// Index of the row where the current drag started, or -1 when none was hit. It is read by the
    /// DragDrop handler.
    /// </summary>
    private int _textBlockDragIndex = -1;
    /// <summary>
    /// Product column grid. Rows cannot be added or deleted by the user, so the row set only
    /// changes through RebuildProductColumnRows and row swaps.
    /// </summary>
    private readonly DataGridView _colGrid = new()
    {
        Width = 420,
        Height = 480,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false,
    };
    /// <summary>
    /// Totals grid with a fixed row set: one row per TaxSummaryDefs entry, added in InitTaxGrid.
    /// </summary>
    private readonly DataGridView _taxGrid = new()
    {
        Width = 420,
        Height = 260,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false,
    };
    private readonly Button _btnColUp = new() { Text = "Move up", AutoSize = true, MinimumSize = new Size(90, 28) };
    private readonly Button _btnColDown = new() { Text = "Move down", AutoSize = true, MinimumSize = new Size(90, 28) };
    /// <summary>
    /// Live preview browser. CoreWebView2 stays null until WebView2Host.EnsureAsync succeeds.
    /// </summary>
    private readonly WebView2 _preview = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Debounced trigger for RefreshPreviewAsync. Each call restarts a 350 ms timer, so typing five
    /// characters 100 ms apart produces one request about 350 ms after the last key.
    /// </summary>
    private void SchedulePreview()
    {
        if (_suppressPreview)
        {
            return;
        }

        _debounce ??= new System.Windows.Forms.Timer { Interval = 350 };
        _debounce.Stop();
        // Removing the handler before adding it keeps exactly one OnDebounce subscription, however
        // many times this method runs.
        _debounce.Tick -= OnDebounce;
        _debounce.Tick += OnDebounce;
        _debounce.Start();
    }

    /// <summary>
    /// async void because it is an event handler. RefreshPreviewAsync catches its own exceptions,
    /// so nothing escapes to the message loop from here.
    /// </summary>
    private async void OnDebounce(object? sender, EventArgs e)
    {
        _debounce?.Stop();
        await RefreshPreviewAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Rebuilds _columnDefs from the built-ins plus the business's custom columns returned by GET
    /// /billing/custom-columns. It must run before ResetProductColumnsToDefaults or ApplyBody,
    /// since both drop any id not in _columnDefs.
    /// </summary>
    private async Task LoadCustomColumnsForBusinessAsync(long businessId)
    {
        // Reset first so that repeated loads do not keep columns from an earlier business.
        _columnDefs = BuiltInColumnDefs.ToList();
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            // The businessId query parameter is sent only for a positive id. With 0 the request
            // carries no filter.
            var q = businessId > 0
                ? new Dictionary<string, string> { ["businessId"] = businessId.ToString(System.Globalization.CultureInfo.InvariantCulture) }
                : null;
            var res = await _api.GetAsync("/billing/custom-columns", default, q).ConfigureAwait(true);
            if (!res.Success || !res.Data.HasValue)
            {
                return;
            }

            var root = res.Data.Value;
            if (root.TryGetProperty("columns", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    var id = el.TryGetProperty("id", out var iid) && iid.ValueKind == JsonValueKind.String ? iid.GetString() ?? "" : "";
                    var label = el.TryGetProperty("label", out var il) && il.ValueKind == JsonValueKind.String ? il.GetString() ?? "" : "";
                    // An entry is added only when BillingCustomColumns.IsCustom accepts its id,
                    // its label is non-empty, and no column with the same id exists yet (ignoring
                    // case). Entries without a string id or label are dropped.
                    if (PelleVo.UI.Helpers.BillingCustomColumns.IsCustom(id)
                        && label.Length > 0
                        && !_columnDefs.Any(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)))
                    {
                        _columnDefs.Add((id, label));
                        if (!DefaultColumnWidths.ContainsKey(id))
                        {
                            // Custom columns without a configured width start at 72 px. Because
                            // the dictionary is static, this entry remains for later dialogs.
                            DefaultColumnWidths[id] = 72;
                        }
                    }
                }
            }
        }
        catch
        {
            // Keep built-in columns only
        }
    }

    /// <summary>
    /// Fills the form for an existing template or sets defaults for a new one, then requests one
    /// preview. Custom columns are loaded and the grid reset before ApplyBody, so saved custom
    /// columns keep their rows.
    /// </summary>
    private async Task LoadAsync()
    {
        // Keeps per-control change events from queuing previews during the load. The finally block
        // lowers the flag and issues a single refresh, even on the error path.
        _suppressPreview = true;
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            if (_id is > 0)
            {
                var res = await _api.GetAsync("/invoice-templates/" + _id.Value).ConfigureAwait(true);
                // A failed request, a missing payload or a payload without "item" shows the server
                // message and leaves the form on its constructor defaults.
                if (!res.Success || res.Data is null || !res.Data.Value.TryGetProperty("item", out var item))
                {
                    MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The template's own business decides which custom columns apply. If BusinessId is
                // absent or not positive, the id chosen in the constructor is kept.
                var templateBusinessId = ReadLong(item, "BusinessId");
                if (templateBusinessId > 0)
                {
                    _templateBusinessId = templateBusinessId;
                }

                await LoadCustomColumnsForBusinessAsync(_templateBusinessId).ConfigureAwait(true);
                ResetProductColumnsToDefaults();

                _txtName.Text = ReadStr(item, "TemplateName", "");
                _txtDesc.Text = ReadStr(item, "Description", "");
                // Unknown or empty paper and orientation values fall back to "A5" and "Portrait"
                // through SelectCombo.
                SelectCombo(_cmbPaper, ReadStr(item, "PaperSize", ""), "A5");
                SelectCombo(_cmbOrient, ReadStr(item, "Orientation", ""), "Portrait");
                _chkActive.Checked = ReadBool(item, "IsActive", true);
                // BodyJson may arrive as a JSON string or as an object. ApplyBody accepts both.
                if (item.TryGetProperty("BodyJson", out var body))
                {
                    ApplyBody(body);
                }
            }
            else
            {
                await LoadCustomColumnsForBusinessAsync(_templateBusinessId).ConfigureAwait(true);
                ResetProductColumnsToDefaults();

                // These literal defaults apply when the meta request fails or returns no
                // defaultBody. When defaultBody is applied, its sections can override them.
                _txtName.Text = "New Bill design";
                _txtInvoiceTitle.Text = "TAX INVOICE";
                _txtTypeLabel.Text = "ORIGINAL FOR RECIPIENT";
                _txtShipToLabel.Text = "Ship to";
                _txtShipFromLabel.Text = "Ship from";
                // For a new template, the server's default body supplies layout, colours, sections
                // and columns.
                var res = await _api.GetAsync("/invoice-templates/meta").ConfigureAwait(true);
                if (res.Success && res.Data is { } d && d.TryGetProperty("defaultBody", out var body))
                {
                    ApplyBody(body);
                }
            }
        }
        finally
        {
            _suppressPreview = false;
            await RefreshPreviewAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Copies a template body into the controls, one top-level object at a time ("print", "colors",
    /// "typography", "sections"). An absent object leaves its controls as they were. Any exception
    /// stops the copy part-way, and fields already set keep their new values.
    /// </summary>
    private void ApplyBody(JsonElement bj)
    {
        try
        {
            // A string body is a serialized document and is parsed from its text; any other kind
            // is parsed from its raw JSON. A JSON null string becomes "{}", which applies nothing.
            var raw = bj.ValueKind == JsonValueKind.String ? bj.GetString() ?? "{}" : bj.GetRawText();
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            if (root.TryGetProperty("print", out var p))
            {
                SelectCombo(_cmbLayout, ReadStr(p, "layoutStyle", ""), "classic");
                _mTop.Value = Clamp(p, "marginTopMm", _mTop);
                _mBottom.Value = Clamp(p, "marginBottomMm", _mBottom);
                _mLeft.Value = Clamp(p, "marginLeftMm", _mLeft);
                _mRight.Value = Clamp(p, "marginRightMm", _mRight);
                _borderRadius.Value = Clamp(p, "borderRadiusPx", _borderRadius);
                _chkLogo.Checked = ReadBool(p, "showCompanyLogo", true);
                SelectCombo(_cmbLogoPos, ReadStr(p, "logoPosition", ""), "left");
                _logoW.Value = Clamp(p, "logoWidthPx", _logoW);
                _txtWatermark.Text = ReadStr(p, "watermarkText", "");
            }

            if (root.TryGetProperty("colors", out var c))
            {
                _clrHeader.SetHex(ReadStr(c, "header", "#0D1E4D"));
                _clrTitle.SetHex(ReadStr(c, "invoiceTitle", "#0D1E4D"));
                _clrTableBg.SetHex(ReadStr(c, "tableHeaderBg", "#0D1E4D"));
                _clrTableFg.SetHex(ReadStr(c, "tableHeaderFg", "#FFFFFF"));
                // "tableBorder" is read first and "border" is the fallback, so bodies that only
                // use the older key still set the border colour.
                _clrBorder.SetHex(ReadStr(c, "tableBorder", ReadStr(c, "border", "#333333")));
                _clrGrandBg.SetHex(ReadStr(c, "grandTotalBg", "#F5F7FA"));
                // When "sectionLine" is missing, the header colour is used, and "#1F6B4A" applies
                // only when both are missing.
                _clrSectionLine.SetHex(ReadStr(c, "sectionLine", ReadStr(c, "header", "#1F6B4A")));
            }

            if (root.TryGetProperty("typography", out var ty))
            {
                SelectCombo(_cmbFont, ReadStr(ty, "fontFamily", ""), "Arial");
                _baseFont.Value = Clamp(ty, "baseFontSizePx", _baseFont);
                _titleFont.Value = Clamp(ty, "titleFontSizePx", _titleFont);
            }

            if (root.TryGetProperty("sections", out var s))
            {
                _chkHeader.Checked = SecVis(s, "companyHeader", true);
                _chkTitle.Checked = SecVis(s, "invoiceTitle", true);
                // Unlike the other sections, a missing invoiceTypeLabel section turns the type
                // label off.
                _chkTypeLabel.Checked = SecVis(s, "invoiceTypeLabel", false);
                _chkInfo.Checked = SecVis(s, "invoiceInfo", true);
                if (s.TryGetProperty("invoiceInfo", out var inv))
                {
                    _chkShowModeOfDelivery.Checked = ReadBool(inv, "showModeOfDelivery", false);
                    _chkShowCashier.Checked = ReadBool(inv, "showCashier", true);
                    // Only the exact value "login" (ignoring case) selects Login name. Any other
                    // value or no value selects Display name.
                    _cmbCashierName.SelectedIndex =
                        string.Equals(ReadStr(inv, "cashierNameSource", ""), "login", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                }

                _chkShipToFrom.Checked = SecVis(s, "shipToFrom", false);
                if (s.TryGetProperty("shipToFrom", out var stf))
                {
                    var lblTo = ReadStr(stf, "shipToLabel", "");
                    var lblFrom = ReadStr(stf, "shipFromLabel", "");
                    // Empty or missing labels become "Ship to" and "Ship from", so the text boxes
                    // never load blank from a body that has a "sections" object.
                    _txtShipToLabel.Text = lblTo.Length > 0 ? lblTo : "Ship to";
                    _txtShipFromLabel.Text = lblFrom.Length > 0 ? lblFrom : "Ship from";
                }
                else
                {
                    _txtShipToLabel.Text = "Ship to";
                    _txtShipFromLabel.Text = "Ship from";
                }

                _chkTable.Checked = SecVis(s, "productTable", true);
                _chkWords.Checked = SecVis(s, "amountInWords", true);
                _chkTax.Checked = SecVis(s, "taxSummary", true);
                _chkFooter.Checked = SecVis(s, "footer", true);
                if (s.TryGetProperty("companyHeader", out var ch))
                {
                    _txtTagline.Text = ReadStr(ch, "taglineText", "");
                }

                if (s.TryGetProperty("invoiceTitle", out var ti))
                {
                    var titleText = ReadStr(ti, "text", "");
                    _txtInvoiceTitle.Text = titleText.Length > 0 ? titleText : "TAX INVOICE";
                }
                else
                {
                    _txtInvoiceTitle.Text = "TAX INVOICE";
                }

                if (s.TryGetProperty("invoiceTypeLabel", out var itl))
                {
                    var labelText = ReadStr(itl, "text", "");
                    _txtTypeLabel.Text = labelText.Length > 0 ? labelText : "ORIGINAL FOR RECIPIENT";
                }
                else
                {
                    _txtTypeLabel.Text = "ORIGINAL FOR RECIPIENT";
                }

                var footerTerms = false;
                if (s.TryGetProperty("footer", out var f))
                {
                    _chkShowUpiQr.Checked = ReadBool(f, "showUpiQr", true);
                    _chkShowBank.Checked = ReadBool(f, "showBankDetails", true);
                    var showSignature = ReadBool(f, "showSignatureSection", true);
                    // Bodies without showSignatureSection use showAuthorizedSignatory instead.
                    // BuildBodyJson writes both keys, along with showSignature, from the same
                    // checkbox.
                    if (!f.TryGetProperty("showSignatureSection", out _))
                    {
                        showSignature = ReadBool(f, "showAuthorizedSignatory", true);
                    }

                    _chkShowSignature.Checked = showSignature;
                    footerTerms = ReadBool(f, "showTerms", false);
                }

                // Both parallel lists are cleared together. Each stored entry is the block's raw
                // JSON text, unmodified, so fields this dialog does not edit survive a save.
                _textBlockJson.Clear();
                _textBlocks.Items.Clear();
                if (s.TryGetProperty("textBlocks", out var tb) && tb.ValueKind == JsonValueKind.Array)
                {
                    foreach (var block in tb.EnumerateArray())
                    {
                        var blockJson = block.GetRawText();
                        _textBlockJson.Add(blockJson);
                        _textBlocks.Items.Add(DescribeTextBlock(blockJson));
                    }
                }
                // The guard stops this programmatic change from rewriting block visibility. The
                // box is ticked when any terms-like block is visible or when the footer's
                // showTerms is true.
                _suppressTermsSync = true;
                _chkShowTerms.Checked = AnyTermsTextBlockVisible() || footerTerms;
                _suppressTermsSync = false;

                // If the body has no usable columns array, the grid keeps the default rows set by
                // ResetProductColumnsToDefaults in LoadAsync.
                if (s.TryGetProperty("productTable", out var pt) && pt.TryGetProperty("columns", out var cols) && cols.ValueKind == JsonValueKind.Array)
                {
                    var colMap = new Dictionary<string, (bool Visible, int Width, int PrintOrder)>(StringComparer.OrdinalIgnoreCase);
                    var order = new List<string>();
                    var ord = 0;
                    foreach (var col in cols.EnumerateArray())
                    {
                        var id = ReadStr(col, "id");
                        // Totals ids (tax_ prefix) belong to the totals grid, and entries without
                        // an id are ignored.
                        if (id.Length == 0 || id.StartsWith("tax_", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Ids that are neither known columns nor accepted by
                        // BillingCustomColumns.IsCustom are dropped, so they disappear from the
                        // template on the next save.
                        if (!_columnDefs.Any(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase))
                            && !PelleVo.UI.Helpers.BillingCustomColumns.IsCustom(id))
                        {
                            continue;
                        }

                        // A custom column saved in the template but not returned by the server is
                        // still offered, labelled with its saved label or, when that is blank, its
                        // id.
                        if (PelleVo.UI.Helpers.BillingCustomColumns.IsCustom(id)
                            && !_columnDefs.Any(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)))
                        {
                            var label = ReadStr(col, "label", "");
                            _columnDefs.Add((id, string.IsNullOrWhiteSpace(label) ? id : label));
                        }

                        // For duplicate ids the first entry wins, because colMap keys ignore case.
                        if (colMap.ContainsKey(id))
                        {
                            continue;
                        }

                        var width = ReadInt(col, "width", DefaultColumnWidth(id));
                        // printOrder may be a JSON number or a numeric string. Otherwise it falls
                        // back to the column's 1-based position among accepted entries. For
                        // example, a third accepted column with no printOrder gets 3.
                        var printOrder = col.TryGetProperty("printOrder", out var po) && po.ValueKind == JsonValueKind.Number && po.TryGetInt32(out var poInt)
                            ? poInt
                            : col.TryGetProperty("printOrder", out var poStr) && poStr.ValueKind == JsonValueKind.String && int.TryParse(poStr.GetString(), out var poFromStr)
                                ? poFromStr
                                : ord + 1;
                        colMap[id] = (ReadBool(col, "visible", true), width, printOrder);
                        order.Add(id);
                        ord++;
                    }

                    // Sorts by saved printOrder and breaks ties by original position. Saved
                    // [product (printOrder 2), sno (printOrder 1)] becomes sno, product.
                    order = order
                        .OrderBy(id => colMap.TryGetValue(id, out var c) ? c.PrintOrder : 9999)
                        .ThenBy(id => order.IndexOf(id))
                        .ToList();
                    // Known columns missing from the saved list are appended after it.
                    // RebuildProductColumnRows then shows them only if they are sno, product, qty
                    // or amount, at their default widths.
                    foreach (var def in _columnDefs)
                    {
                        if (!order.Any(x => string.Equals(x, def.Id, StringComparison.OrdinalIgnoreCase)))
                        {
                            order.Add(def.Id);
                        }
                    }

                    // RebuildProductColumnRows takes only visibility and width. Row order already
                    // reflects printOrder, and the grid renumbers its Print # column from 1.
                    var colMapLegacy = colMap.ToDictionary(kv => kv.Key, kv => (kv.Value.Visible, kv.Value.Width), StringComparer.OrdinalIgnoreCase);
                    RebuildProductColumnRows(order, colMapLegacy);
                }

                // Each totals flag defaults to shown when its key is absent. Without a taxSummary
                // object the grid keeps its current ticks.
                if (s.TryGetProperty("taxSummary", out var ts) && ts.ValueKind == JsonValueKind.Object)
                {
                    SetTaxSummaryRow("tax_subTotal", ReadBool(ts, "showSubTotal", true));
                    SetTaxSummaryRow("tax_discount", ReadBool(ts, "showDiscount", true));
                    SetTaxSummaryRow("tax_taxable", ReadBool(ts, "showTaxable", true));
                    SetTaxSummaryRow("tax_cgst", ReadBool(ts, "showCgst", true));
                    SetTaxSummaryRow("tax_sgst", ReadBool(ts, "showSgst", true));
                    SetTaxSummaryRow("tax_igst", ReadBool(ts, "showIgst", true));
                    SetTaxSummaryRow("tax_totalGst", ReadBool(ts, "showTotalGst", true));
                    SetTaxSummaryRow("tax_roundOff", ReadBool(ts, "showRoundOff", true));
                    SetTaxSummaryRow("tax_shippingCharges", ReadBool(ts, "showShippingCharges", true));
                    SetTaxSummaryRow("tax_remarks", ReadBool(ts, "showRemarks", true));
                    SetTaxSummaryRow("tax_grandTotal", ReadBool(ts, "showGrandTotal", true));
                    SetTaxSummaryRow("tax_previousBalance", ReadBool(ts, "showPreviousBalance", true));
                    SetTaxSummaryRow("tax_totalToPay", ReadBool(ts, "showTotalToPay", true));
                }
            }
        }
        catch
        {
            /* defaults from server */
        }
    }

    /// <summary>
    /// Sets the Show tick of the totals row whose hidden Id matches, ignoring case. An unknown id
    /// changes nothing.
    /// </summary>
    private void SetTaxSummaryRow(string id, bool visible)
    {
        foreach (DataGridViewRow row in _taxGrid.Rows)
        {
            if (string.Equals(row.Cells["Id"].Value?.ToString(), id, StringComparison.OrdinalIgnoreCase))
            {
                row.Cells["Visible"].Value = visible;
                return;
            }
        }
    }

    /// <summary>
    /// Counts a row as shown only when its Show cell holds the boolean true. A null or any other
    /// value counts as hidden. fallback is returned only when no row has the id.
    /// </summary>
    private bool TaxSummaryVisible(string id, bool fallback = true)
    {
        foreach (DataGridViewRow row in _taxGrid.Rows)
        {
            if (string.Equals(row.Cells["Id"].Value?.ToString(), id, StringComparison.OrdinalIgnoreCase))
            {
                return row.Cells["Visible"].Value is true;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Builds the template body from the current control state. Both the preview and the save send
    /// it, so the preview reflects exactly what would be saved. Several section flags and colours
    /// that this form does not edit are written as fixed values.
    /// </summary>
    private object BuildBodyJson()
    {
        var colObj = new List<object>();
        var printOrder = 1;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Columns are written in grid row order, with printOrder renumbered 1, 2, 3… from that
        // order. Blank, tax_ and repeated ids are skipped, ignoring case.
        foreach (DataGridViewRow row in _colGrid.Rows)
        {
            var id = row.Cells["Id"].Value?.ToString() ?? "";
            if (id.Length == 0 || id.StartsWith("tax_", StringComparison.OrdinalIgnoreCase) || !seen.Add(id))
            {
                continue;
            }

            var label = row.Cells["Label"].Value?.ToString() ?? id;
            var visible = row.Cells["Visible"].Value is true;
            // Width is clamped to 24–600 px. An unparseable width falls back to the column's
            // default width.
            var width = ReadGridWidth(row);
            colObj.Add(new Dictionary<string, object?>
            {
                ["id"] = id,
                ["label"] = label,
                ["visible"] = visible,
                ["width"] = width,
                ["printOrder"] = printOrder++,
            });
        }

        // Top-level shape read back by ApplyBody: version, print, colors, typography and sections.
        // grandTotalFg is derived from the grand-total background by ContrastForeground, and
        // showTagline is true only when the trimmed tagline is non-empty.
        return new Dictionary<string, object?>
        {
            ["version"] = 1,
            ["print"] = new Dictionary<string, object?>
            {
                ["paperSize"] = _cmbPaper.SelectedItem?.ToString() ?? "A5",
                ["orientation"] = _cmbOrient.SelectedItem?.ToString() ?? "Portrait",
                ["layoutStyle"] = _cmbLayout.SelectedItem?.ToString() ?? "classic",
                ["marginTopMm"] = (int)_mTop.Value,
                ["marginBottomMm"] = (int)_mBottom.Value,
                ["marginLeftMm"] = (int)_mLeft.Value,
                ["marginRightMm"] = (int)_mRight.Value,
                ["borderRadiusPx"] = (int)_borderRadius.Value,
                ["showCompanyLogo"] = _chkLogo.Checked,
                ["logoPosition"] = _cmbLogoPos.SelectedItem?.ToString() ?? "left",
                ["logoWidthPx"] = (int)_logoW.Value,
                ["watermarkText"] = _txtWatermark.Text.Trim(),
                ["watermarkImageUrl"] = "",
            },
            ["colors"] = new Dictionary<string, object?>
            {
                ["header"] = _clrHeader.Hex,
                ["invoiceTitle"] = _clrTitle.Hex,
                ["tableHeaderBg"] = _clrTableBg.Hex,
                ["tableHeaderFg"] = _clrTableFg.Hex,
                ["tableBorder"] = _clrBorder.Hex,
                ["emailHeaderBg"] = "#444444",
                ["grandTotalBg"] = _clrGrandBg.Hex,
                ["grandTotalFg"] = ContrastForeground(_clrGrandBg.Hex),
                ["amountWordsBorder"] = "#555555",
                ["watermarkColor"] = "#111111",
                ["footerBg"] = "#F7F9FC",
                ["sectionBg"] = "#F3F8F5",
                ["sectionLine"] = _clrSectionLine.Hex,
            },
            ["typography"] = new Dictionary<string, object?>
            {
                ["fontFamily"] = _cmbFont.SelectedItem?.ToString() ?? "Arial",
                ["baseFontSizePx"] = (int)_baseFont.Value,
                ["titleFontSizePx"] = (int)_titleFont.Value,
            },
            ["sections"] = new Dictionary<string, object?>
            {
                ["companyHeader"] = new
                {
                    visible = _chkHeader.Checked,
                    logoVisible = _chkLogo.Checked,
                    showCompanyName = true,
                    showAddress = true,
                    showPhone = true,
                    showEmail = true,
                    showGstin = true,
                    showWebsite = true,
                    showTagline = _txtTagline.Text.Trim().Length > 0,
                    taglineText = _txtTagline.Text.Trim(),
                },
                ["invoiceTitle"] = new
                {
                    visible = _chkTitle.Checked,
                    text = string.IsNullOrWhiteSpace(_txtInvoiceTitle.Text) ? "TAX INVOICE" : _txtInvoiceTitle.Text.Trim(),
                    center = false,
                },
                ["invoiceTypeLabel"] = new
                {
                    visible = _chkTypeLabel.Checked,
                    text = string.IsNullOrWhiteSpace(_txtTypeLabel.Text) ? "ORIGINAL FOR RECIPIENT" : _txtTypeLabel.Text.Trim(),
                    center = true,
                },
                ["invoiceInfo"] = new
                {
                    visible = _chkInfo.Checked,
                    showInvoiceNo = true,
                    showSupplierInvNo = true,
                    showDate = true,
                    showCashier = _chkShowCashier.Checked,
                    cashierNameSource = _cmbCashierName.SelectedIndex == 1 ? "login" : "display",
                    showModeOfDelivery = _chkShowModeOfDelivery.Checked,
                    showCustomer = true,
                    showSupplier = true,
                    showAdvanceBooking = true,
                    showPlaceOfSupply = true,
                },
                ["shipToFrom"] = new
                {
                    visible = _chkShipToFrom.Checked,
                    shipToLabel = string.IsNullOrWhiteSpace(_txtShipToLabel.Text) ? "Ship to" : _txtShipToLabel.Text.Trim(),
                    shipFromLabel = string.IsNullOrWhiteSpace(_txtShipFromLabel.Text) ? "Ship from" : _txtShipFromLabel.Text.Trim(),
                },
                ["productTable"] = new
                {
                    visible = _chkTable.Checked,
                    maxLinesBeforeScroll = 22,
                    columns = colObj,
                },
                ["amountInWords"] = new { visible = _chkWords.Checked },
                ["taxSummary"] = new
                {
                    visible = _chkTax.Checked,
                    showSubTotal = TaxSummaryVisible("tax_subTotal"),
                    showTaxable = TaxSummaryVisible("tax_taxable"),
                    showCgst = TaxSummaryVisible("tax_cgst"),
                    showSgst = TaxSummaryVisible("tax_sgst"),
                    showIgst = TaxSummaryVisible("tax_igst"),
                    showRoundOff = TaxSummaryVisible("tax_roundOff"),
                    showShippingCharges = TaxSummaryVisible("tax_shippingCharges"),
                    showRemarks = TaxSummaryVisible("tax_remarks"),
                    showTotalGst = TaxSummaryVisible("tax_totalGst"),
                    showDiscount = TaxSummaryVisible("tax_discount"),
                    showGrandTotal = TaxSummaryVisible("tax_grandTotal"),
                    showPreviousBalance = TaxSummaryVisible("tax_previousBalance"),
                    showTotalToPay = TaxSummaryVisible("tax_totalToPay"),
                },
                ["footer"] = new
                {
                    visible = _chkFooter.Checked,
                    showCompanyName = true,
                    showSignatureSection = _chkShowSignature.Checked,
                    showAuthorizedSignatory = _chkShowSignature.Checked,
                    showSignature = _chkShowSignature.Checked,
                    showBankDetails = _chkShowBank.Checked,
                    showFooterText = false,
                    showUpiQr = _chkShowUpiQr.Checked,
                    showTerms = _chkShowTerms.Checked,
                    termsText = "",
                    footerText = "",
                },
                ["textBlocks"] = BuildTextBlocksPayload(),
            },
        };
    }

    /// <summary>
    /// Turns each stored block JSON string into a dictionary so it serializes as an object instead
    /// of a quoted string. Strings, numbers, booleans and nulls are copied as values; nested
    /// objects and arrays go through JsonSerializer.Deserialize&lt;object&gt;.
    /// </summary>
    private List<object> BuildTextBlocksPayload()
    {
        var list = new List<object>();
        for (var i = 0; i < _textBlockJson.Count; i++)
        {
            try
            {
                // A block that fails to parse or is not a JSON object is left out of the payload.
                // Its list entry stays, so it reappears in the next payload only if its JSON
                // becomes valid.
                using var doc = JsonDocument.Parse(_textBlockJson[i]);
                var root = doc.RootElement;
                var block = new Dictionary<string, object?>();
                foreach (var prop in root.EnumerateObject())
                {
                    block[prop.Name] = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString(),
                        JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? l : prop.Value.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Null => null,
                        _ => JsonSerializer.Deserialize<object>(prop.Value.GetRawText()),
                    };
                }

                // sortOrder is overwritten from list position, so three blocks get 10, 20 and 30
                // whatever values they held before. Reordering the list is therefore enough to
                // change print order.
                block["sortOrder"] = (i + 1) * 10;
                list.Add(block);
            }
            catch
            {
                /* skip invalid block */
            }
        }

        return list;
    }

    /// <summary>
    /// Drag reordering for the text-section list. MouseDown records the source index and starts the
    /// drag, and DragDrop moves the entry in both parallel lists.
    /// </summary>
    private void WireTextBlockDragDrop()
    {
        _textBlocks.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            _textBlockDragIndex = _textBlocks.IndexFromPoint(e.Location);
            if (_textBlockDragIndex >= 0)
            {
                // The dragged data is the source index. The drop handler reads _textBlockDragIndex
                // instead of the payload.
                _textBlocks.DoDragDrop(_textBlockDragIndex, DragDropEffects.Move);
            }
        };

        _textBlocks.DragOver += (_, e) =>
        {
            e.Effect = DragDropEffects.Move;
        };

        _textBlocks.DragDrop += (_, e) =>
        {
            // DragEventArgs gives screen coordinates, so they are converted to list coordinates
            // before the hit test.
            var point = _textBlocks.PointToClient(new Point(e.X, e.Y));
            var target = _textBlocks.IndexFromPoint(point);
            // Drops outside any row, onto the same row, or with no valid source leave the list
            // unchanged.
            if (_textBlockDragIndex < 0 || target < 0 || target == _textBlockDragIndex)
            {
                return;
            }

            var json = _textBlockJson[_textBlockDragIndex];
            var display = _textBlocks.Items[_textBlockDragIndex]?.ToString() ?? "";
            _textBlockJson.RemoveAt(_textBlockDragIndex);
            _textBlocks.Items.RemoveAt(_textBlockDragIndex);
            // After the source is removed, later rows shift up by one. The target is adjusted to
            // match, so the moved item lands just before the row it was dropped on. For example,
            // in [A,B,C,D], dropping B on D gives [A,C,B,D].
            if (target > _textBlockDragIndex)
            {
                target--;
            }

            _textBlockJson.Insert(target, json);
            _textBlocks.Items.Insert(target, display);
            _textBlocks.SelectedIndex = target;
            // Reordering does not change visibility, so the Terms checkbox is not re-synced here.
            SchedulePreview();
        };

        // Double-clicking a row opens the same editor as the Edit button.
        _textBlocks.DoubleClick += (_, _) => EditTextBlock();
    }

    /// <summary>
    /// Opens the block editor with no existing JSON. On OK, the returned block is appended to both
    /// lists and selected.
    /// </summary>
    private void AddTextBlock()
    {
        using var dialog = new InvoiceRichTextBlockDialog(null);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _textBlockJson.Add(dialog.BlockJson);
        _textBlocks.Items.Add(DescribeTextBlock(dialog.BlockJson));
        _textBlocks.SelectedIndex = _textBlocks.Items.Count - 1;
        // A newly added terms-like block can change whether the Terms checkbox should be ticked.
        SyncTermsCheckboxFromBlocks();
        SchedulePreview();
    }

    /// <summary>
    /// Edits the selected block. Nothing happens with no selection or with an index beyond the
    /// stored JSON list.
    /// </summary>
    private void EditTextBlock()
    {
        var index = _textBlocks.SelectedIndex;
        if (index < 0 || index >= _textBlockJson.Count)
        {
            return;
        }

        using var dialog = new InvoiceRichTextBlockDialog(_textBlockJson[index]);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _textBlockJson[index] = dialog.BlockJson;
        _textBlocks.Items[index] = DescribeTextBlock(dialog.BlockJson);
        SyncTermsCheckboxFromBlocks();
        SchedulePreview();
    }

    /// <summary>
    /// Flips the selected block's visibility. A block with no "visible" key counts as visible, so
    /// its first toggle hides it.
    /// </summary>
    private void ToggleTextBlockVisible()
    {
        var index = _textBlocks.SelectedIndex;
        if (index < 0 || index >= _textBlockJson.Count)
        {
            return;
        }

        var next = !IsTextBlockVisible(_textBlockJson[index]);
        _textBlockJson[index] = SetTextBlockVisible(_textBlockJson[index], next);
        _textBlocks.Items[index] = DescribeTextBlock(_textBlockJson[index]);
        SyncTermsCheckboxFromBlocks();
        SchedulePreview();
    }

    /// <summary>
    /// Removes the selected block from both lists and re-syncs the Terms checkbox.
    /// </summary>
    private void RemoveTextBlock()
    {
        var index = _textBlocks.SelectedIndex;
        if (index < 0 || index >= _textBlockJson.Count)
        {
            return;
        }

        _textBlockJson.RemoveAt(index);
        _textBlocks.Items.RemoveAt(index);
        SyncTermsCheckboxFromBlocks();
        SchedulePreview();
    }

    /// <summary>
    /// Swaps the selected block with its neighbour in both lists and moves the selection with it.
    /// Moves past either end do nothing.
    /// </summary>
    private void MoveTextBlock(int delta)
    {
        var index = _textBlocks.SelectedIndex;
        var target = index + delta;
        if (index < 0 || target < 0 || target >= _textBlockJson.Count)
        {
            return;
        }

        (_textBlockJson[index], _textBlockJson[target]) = (_textBlockJson[target], _textBlockJson[index]);
        var display = _textBlocks.Items[index];
        _textBlocks.Items[index] = _textBlocks.Items[target];
        _textBlocks.Items[target] = display;
        _textBlocks.SelectedIndex = target;
        SchedulePreview();
    }

    /// <summary>
    /// Applies the Terms checkbox state to every terms-like block and refreshes their list text.
    /// Returns early during loading or while the checkbox is being synced from the blocks.
    /// </summary>
    private void ApplyTermsVisibilityFromCheckbox()
    {
        if (_suppressPreview || _suppressTermsSync)
        {
            return;
        }

        for (var i = 0; i < _textBlockJson.Count; i++)
        {
            if (IsTermsLikeTextBlock(_textBlockJson[i]))
            {
                _textBlockJson[i] = SetTextBlockVisible(_textBlockJson[i], _chkShowTerms.Checked);
                // The bounds check guards the list-box write in case the two lists differ in
                // length.
                if (i < _textBlocks.Items.Count)
                {
                    _textBlocks.Items[i] = DescribeTextBlock(_textBlockJson[i]);
                }
            }
        }

        SchedulePreview();
    }

    /// <summary>
    /// Sets the Terms checkbox from the blocks. The guard flag keeps the checkbox's own handler
    /// from pushing the value back into the blocks, which would otherwise show or hide every terms
    /// block at once.
    /// </summary>
    private void SyncTermsCheckboxFromBlocks()
    {
        if (_suppressTermsSync)
        {
            return;
        }

        _suppressTermsSync = true;
        _chkShowTerms.Checked = AnyTermsTextBlockVisible();
        _suppressTermsSync = false;
    }

    /// <summary>
    /// True when at least one block is both terms-like and visible.
    /// </summary>
    private bool AnyTermsTextBlockVisible()
    {
        for (var i = 0; i < _textBlockJson.Count; i++)
        {
            if (IsTermsLikeTextBlock(_textBlockJson[i]) && IsTextBlockVisible(_textBlockJson[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A block is terms-like when its title or id contains "term", ignoring case, so a title of
    /// "Terms &amp; Conditions" matches. Unparseable JSON, or a non-string title or id, throws
    /// inside the try and yields false.
    /// </summary>
    private static bool IsTermsLikeTextBlock(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var title = doc.RootElement.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
            var id = doc.RootElement.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            if (title.Contains("term", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return id.Contains("term", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only an explicit JSON false hides a block. A missing key, any other value, or unparseable
    /// JSON all count as visible.
    /// </summary>
    private static bool IsTextBlockVisible(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return !doc.RootElement.TryGetProperty("visible", out var v) || v.ValueKind != JsonValueKind.False;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Returns a copy of the block JSON with "visible" set. On a parse failure the input is
    /// returned unchanged.
    /// </summary>
    private static string SetTextBlockVisible(string json, bool visible)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var dict = new Dictionary<string, object?>();
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // The old key is dropped under any casing, so the result has a single "visible"
                // property.
                if (string.Equals(prop.Name, "visible", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Object and array values are carried over as their raw JSON text, which then
                // serializes as a JSON string.
                dict[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? l : prop.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Null => null,
                    _ => prop.Value.GetRawText(),
                };
            }

            dict["visible"] = visible;
            return JsonSerializer.Serialize(dict);
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Builds the list text as optional "[hidden] " prefix, title, optional ": " plus an excerpt,
    /// then " → " and the placement. For example, "[hidden] Terms: Goods once sold → footer". The
    /// title defaults to "Text", and JSON that cannot be read gives "Text section".
    /// </summary>
    private static string DescribeTextBlock(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var title = root.TryGetProperty("title", out var t) ? t.GetString() ?? "Text" : "Text";
            var placement = root.TryGetProperty("placement", out var pl) ? pl.GetString() ?? "" : "";
            var visible = !root.TryGetProperty("visible", out var vis) || vis.ValueKind != JsonValueKind.False;
            var html = root.TryGetProperty("html", out var h) ? h.GetString() ?? "" : "";
            var excerpt = StripHtmlExcerpt(html, 48);
            var prefix = visible ? "" : "[hidden] ";
            var line = prefix + title;
            if (excerpt.Length > 0)
            {
                line += ": " + excerpt;
            }

            return line + " → " + placement;
        }
        catch
        {
            return "Text section";
        }
    }

    /// <summary>
    /// Makes a one-line plain-text excerpt of block HTML, cut to maxLen characters with an
    /// ellipsis.
    /// </summary>
    private static string StripHtmlExcerpt(string html, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return "";
        }

        // Tags are replaced with spaces, not removed, so "<p>A</p><p>B</p>" reads "A B" instead of
        // "AB". Entities are then decoded and whitespace runs collapsed.
        var t = Regex.Replace(html, "<[^>]+>", " ");
        t = System.Net.WebUtility.HtmlDecode(t);
        t = Regex.Replace(t, @"\s+", " ").Trim();
        // Text longer than maxLen is cut to maxLen characters, trailing spaces are trimmed, and
        // "…" is added, so a 60-character excerpt with maxLen 48 ends up at most 49 characters.
        return t.Length <= maxLen ? t : t[..maxLen].TrimEnd() + "…";
    }

    /// <summary>
    /// Renders the current design: posts the paper size and BuildBodyJson to the preview endpoint
    /// and loads the returned HTML into the browser. Every failure is swallowed, so a missing
    /// runtime or a server error leaves the last preview on screen.
    /// </summary>
    private async Task RefreshPreviewAsync()
    {
        try
        {
            // WebView2 start-up is retried here in case the attempt made after Shown failed or has
            // not finished.
            if (_preview.CoreWebView2 is null)
            {
                await WebView2Host.EnsureAsync(_preview).ConfigureAwait(true);
                _ready = _preview.CoreWebView2 is not null;
            }

            if (_preview.CoreWebView2 is null)
            {
                return;
            }

            _api.SetBearerToken(SessionContext.BearerToken);
            var res = await _api.PostJsonAsync("/invoice-templates/preview", new
            {
                paperSize = _cmbPaper.SelectedItem?.ToString() ?? "A5",
                bodyJson = BuildBodyJson(),
            }).ConfigureAwait(true);

            // The HTML is shown only when the response succeeded, holds a string "html" and the
            // browser is still initialised.
            if (res.Success && res.Data?.TryGetProperty("html", out var html) == true
                && html.ValueKind == JsonValueKind.String && _preview.CoreWebView2 is { } core)
            {
                await WebView2HtmlNavigation.NavigateHtmlAsync(_preview, html.GetString() ?? "").ConfigureAwait(true);
            }
        }
        catch
        {
            /* preview optional */
        }
    }

    /// <summary>
    /// Validates the name, sends the template, and on success clears the print cache and closes
    /// with OK. On failure the server message is shown and the dialog stays open with the edits
    /// intact.
    /// </summary>
    private async Task SaveAsync()
    {
        var name = _txtName.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "Design name is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        // Name, paper size, orientation and active flag travel next to bodyJson. paperSize and
        // orientation also appear inside the body's "print" object.
        var payload = new
        {
            templateName = name,
            description = _txtDesc.Text.Trim(),
            paperSize = _cmbPaper.SelectedItem?.ToString() ?? "A5",
            orientation = _cmbOrient.SelectedItem?.ToString() ?? "Portrait",
            isActive = _chkActive.Checked,
            bodyJson = BuildBodyJson(),
        };

        PelleVo.Models.Api.ApiResponseDto res;
        // Existing templates are updated with PUT to their id. New ones are created with POST.
        if (_id is > 0)
        {
            res = await _api.PutJsonAsync("/invoice-templates/" + _id.Value, payload).ConfigureAwait(true);
        }
        else
        {
            res = await _api.PostJsonAsync("/invoice-templates", payload).ConfigureAwait(true);
        }

        if (!res.Success)
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Clearing InvoicePrintCache after a successful save drops whatever it holds, so the next
        // print builds from fresh data.
        InvoicePrintCache.Clear();
        MessageBox.Show(this,
            "Bill design (Sales Invoice) saved." + Environment.NewLine + Environment.NewLine
            + "Use Settings → Billing to apply it to Bills, and Settings → Sales Order to use the same design for Sales Order print.",
            Text,
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Rebuilds the column grid from _columnDefs in definition order. Only sno, product, qty and
    /// amount start visible, and every width comes from DefaultColumnWidth.
    /// </summary>
    private void ResetProductColumnsToDefaults()
    {
        var order = _columnDefs.Select(c => c.Id).ToList();
        var map = _columnDefs.ToDictionary(
            c => c.Id,
            c => (Visible: c.Id is "sno" or "product" or "qty" or "amount", Width: DefaultColumnWidth(c.Id)),
            StringComparer.OrdinalIgnoreCase);
        RebuildProductColumnRows(order, map);
    }

    /// <summary>
    /// Defines the grid's columns. The hidden Id column carries the column key, Print # and Column
    /// are read-only, and users edit only Show and Width (px).
    /// </summary>
    private void InitColumnGrid()
    {
        _colGrid.Columns.Clear();
        _colGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _colGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "PrintOrder", HeaderText = "Print #", ReadOnly = true, FillWeight = 14 });
        _colGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Label", HeaderText = "Column", ReadOnly = true, FillWeight = 46 });
        _colGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Visible", HeaderText = "Show", FillWeight = 14 });
        _colGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "WidthPx", HeaderText = "Width (px)", FillWeight = 26 });

        ResetProductColumnsToDefaults();
        _colGrid.Height = 480;

        // Width edits are validated before commit. Text that is not an integer from 24 to 600
        // cancels the edit and marks the row, so "700" or "abc" cannot be committed.
        _colGrid.CellValidating += (_, e) =>
        {
            if (_colGrid.Columns[e.ColumnIndex].Name != "WidthPx")
            {
                return;
            }

            var text = (e.FormattedValue?.ToString() ?? "").Trim();
            if (!int.TryParse(text, out var width) || width < 24 || width > 600)
            {
                e.Cancel = true;
                _colGrid.Rows[e.RowIndex].ErrorText = "Width must be 24–600 px.";
                return;
            }

            _colGrid.Rows[e.RowIndex].ErrorText = string.Empty;
        };
    }

    /// <summary>
    /// Fills the totals grid with one row per TaxSummaryDefs entry and its DefaultOn tick. Unlike
    /// the column grid, these rows are never rebuilt; ApplyBody only changes their ticks.
    /// </summary>
    private void InitTaxGrid()
    {
        _taxGrid.Columns.Clear();
        _taxGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _taxGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Label",
            HeaderText = "Totals row",
            ReadOnly = true,
            FillWeight = 80,
        });
        _taxGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Visible", HeaderText = "Show", FillWeight = 20 });
        foreach (var (id, label, defaultOn) in TaxSummaryDefs)
        {
            _taxGrid.Rows.Add(id, label, defaultOn);
        }

        // Height of 22 px for each of the 13 totals rows.
        _taxGrid.Height = 13 * 22;
    }

    /// <summary>
    /// Replaces all grid rows, following the given id order. Ids unknown to _columnDefs and repeats
    /// are skipped, and Print # is numbered 1, 2, 3… across the rows actually added. The grid shows
    /// each id in the casing stored in _columnDefs, not the casing in order.
    /// </summary>
    private void RebuildProductColumnRows(IEnumerable<string> order, IReadOnlyDictionary<string, (bool Visible, int Width)> map)
    {
        _colGrid.Rows.Clear();
        var printOrder = 1;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawId in order)
        {
            var def = _columnDefs.FirstOrDefault(d => string.Equals(d.Id, rawId, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault returns a default tuple with a null Id when nothing matches, which is
            // how unknown ids are detected.
            if (def.Id is null || !seen.Add(def.Id))
            {
                continue;
            }

            // Columns missing from the map get the same defaults as ResetProductColumnsToDefaults.
            var visible = map.TryGetValue(def.Id, out var v) ? v.Visible : def.Id is "sno" or "product" or "qty" or "amount";
            var width = map.TryGetValue(def.Id, out var v2) ? v2.Width : DefaultColumnWidth(def.Id);
            _colGrid.Rows.Add(def.Id, printOrder++, def.Label, visible, width);
        }
    }

    /// <summary>
    /// Moves the current column row up or down one place by swapping cell values with its
    /// neighbour, not by moving row objects.
    /// </summary>
    private void MoveProductColumn(int delta)
    {
        if (_colGrid.CurrentRow is null || _colGrid.CurrentRow.IsNewRow)
        {
            return;
        }

        var from = _colGrid.CurrentRow.Index;
        var to = from + delta;
        if (to < 0 || to >= _colGrid.Rows.Count)
        {
            return;
        }

        // Print # is not part of the swap. RenumberPrintOrder rewrites it afterwards, so numbering
        // stays 1…n in row order.
        var a = CaptureRowValues(_colGrid.Rows[from]);
        var b = CaptureRowValues(_colGrid.Rows[to]);
        ApplyRowValues(_colGrid.Rows[from], b);
        ApplyRowValues(_colGrid.Rows[to], a);
        RenumberPrintOrder();
        _colGrid.ClearSelection();
        _colGrid.Rows[to].Selected = true;
        // Putting the current cell on the moved row lets repeated clicks keep moving the same
        // column.
        _colGrid.CurrentCell = _colGrid.Rows[to].Cells["Label"];
        SchedulePreview();
    }

    private void RenumberPrintOrder()
    {
        var n = 1;
        foreach (DataGridViewRow row in _colGrid.Rows)
        {
            if (!row.IsNewRow)
            {
                row.Cells["PrintOrder"].Value = n++;
            }
        }
    }

    /// <summary>
    /// Copies the four cells that define a column: Id, Label, Visible and WidthPx.
    /// </summary>
    private static object[] CaptureRowValues(DataGridViewRow r) => new object[]
    {
        r.Cells["Id"].Value!,
        r.Cells["Label"].Value!,
        r.Cells["Visible"].Value!,
        r.Cells["WidthPx"].Value!,
    };

    /// <summary>
    /// Writes values in the same slot order CaptureRowValues uses: Id, Label, Visible, WidthPx.
    /// </summary>
    private static void ApplyRowValues(DataGridViewRow r, object[] vals)
    {
        r.Cells["Id"].Value = vals[0];
        r.Cells["Label"].Value = vals[1];
        r.Cells["Visible"].Value = vals[2];
        r.Cells["WidthPx"].Value = vals[3];
    }

    /// <summary>
    /// Built-in or cached width for the id, ignoring case. Unknown ids get 56 px.
    /// </summary>
    private static int DefaultColumnWidth(string id) =>
        DefaultColumnWidths.TryGetValue(id, out var w) ? w : 56;

    /// <summary>
    /// Reads a width cell leniently. Out-of-range numbers are clamped, so 700 becomes 600 and 10
    /// becomes 24. Unparseable text uses the column's default width.
    /// </summary>
    private static int ReadGridWidth(DataGridViewRow row)
    {
        var raw = row.Cells["WidthPx"].Value?.ToString();
        if (int.TryParse(raw, out var w))
        {
            return Math.Clamp(w, 24, 600);
        }

        return DefaultColumnWidth(row.Cells["Id"].Value?.ToString() ?? "");
    }

    /// <summary>
    /// Reads an integer from a JSON number or from the element's text form, so both 72 and "72"
    /// give 72. Missing or non-integral values such as 72.5 give fallback.
    /// </summary>
    private static int ReadInt(JsonElement row, string name, int fallback)
    {
        if (!row.TryGetProperty(name, out var el))
        {
            return fallback;
        }

        return el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n) ? n : int.TryParse(el.ToString(), out var p) ? p : fallback;
    }

    /// <summary>
    /// Reads a decimal for a NumericUpDown and clamps it to the control's range, so a margin of 55
    /// becomes 40. A missing or non-numeric value returns the control's current value, leaving it
    /// unchanged.
    /// </summary>
    private static decimal Clamp(JsonElement obj, string name, NumericUpDown n)
    {
        var fallback = n.Value;
        if (!obj.TryGetProperty(name, out var el))
        {
            return fallback;
        }

        if (el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out var d))
        {
            return Math.Min(n.Maximum, Math.Max(n.Minimum, d));
        }

        return fallback;
    }

    /// <summary>
    /// A section that is absent gives fallback. A section that is present gives its "visible" flag,
    /// or fallback when that flag is missing.
    /// </summary>
    private static bool SecVis(JsonElement sec, string name, bool fallback)
    {
        if (!sec.TryGetProperty(name, out var s))
        {
            return fallback;
        }

        return ReadBool(s, "visible", fallback);
    }

    /// <summary>
    /// Selects the item matching value, or fallback when value is blank or not found, or the first
    /// item when neither matches. For example, a saved paper size of "Letter" selects "A5".
    /// </summary>
    private static void SelectCombo(ComboBox cmb, string value, string fallback)
    {
        var target = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        var found = cmb.FindStringExact(target);
        cmb.SelectedIndex = found >= 0 ? found : cmb.FindStringExact(fallback);
        if (cmb.SelectedIndex < 0 && cmb.Items.Count > 0)
        {
            cmb.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// String values are returned as is. Other kinds use their text form, so 5 reads as "5", and
    /// blank text such as a JSON null returns fallback.
    /// </summary>
    private static string ReadStr(JsonElement row, string name, string fallback = "")
    {
        if (!row.TryGetProperty(name, out var el))
        {
            return fallback;
        }

        if (el.ValueKind == JsonValueKind.String)
        {
            return el.GetString() ?? fallback;
        }

        var alt = el.ToString();
        return string.IsNullOrWhiteSpace(alt) ? fallback : alt;
    }

    /// <summary>
    /// Accepts an integer JSON number or an integer string parsed with the invariant culture.
    /// Anything else, or a missing property, gives 0.
    /// </summary>
    private static long ReadLong(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var el))
        {
            return 0;
        }

        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n))
        {
            return n;
        }

        return el.ValueKind == JsonValueKind.String
               && long.TryParse(el.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var p)
            ? p
            : 0;
    }

    /// <summary>
    /// Chooses black or white text for a background colour from its HSL brightness. #F5F7FA has
    /// brightness about 0.97 and gets black text; #0D1E4D has about 0.18 and gets white text.
    /// </summary>
    private static string ContrastForeground(string bgHex)
    {
        try
        {
            var hex = (bgHex ?? "").Trim();
            if (hex.Length == 0)
            {
                return "#000000";
            }

            if (!hex.StartsWith('#'))
            {
                hex = "#" + hex;
            }

            // Three-digit shorthand is expanded, so "#FFF" becomes "#FFFFFF". Longer values are
            // cut to their first seven characters before parsing.
            if (hex.Length == 4)
            {
                hex = "#" + hex[1] + hex[1] + hex[2] + hex[2] + hex[3] + hex[3];
            }

            if (hex.Length < 7)
            {
                return "#000000";
            }

            var c = ColorTranslator.FromHtml(hex[..7]);
            // Brightness is (max + min) / 2 of the RGB channels on a 0–1 scale. Above 0.55 counts
            // as light.
            return c.GetBrightness() > 0.55f ? "#000000" : "#FFFFFF";
        }
        catch
        {
            return "#000000";
        }
    }

    /// <summary>
    /// Lenient boolean read. JSON true or false are used directly, a number is true when non-zero,
    /// and a string is true only for "1", "true" or "yes" after trimming, ignoring case.
    /// </summary>
    private static bool ReadBool(JsonElement row, string name, bool fallback)
    {
        if (!row.TryGetProperty(name, out var el))
        {
            return fallback;
        }

        if (el.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (el.ValueKind == JsonValueKind.False)
        {
            return false;
        }

        // GetInt32 accepts only integers that fit in an int. Other numbers throw, and the
        // exception goes to the caller's catch.
        if (el.ValueKind == JsonValueKind.Number)
        {
            return el.GetInt32() != 0;
        }

        var s = (el.GetString() ?? "").Trim().ToLowerInvariant();
        return s == "1" || s == "true" || s == "yes";
    }

    /// <summary>
    /// Text box that keeps at least the given width and stretches between its left and right
    /// anchors.
    /// </summary>
    private static TextBox WideText(int width)
    {
        return new TextBox
        {
            Width = width,
            MinimumSize = new Size(width, 28),
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
        };
    }

    /// <summary>
    /// Integer-only spinner. Minimum and Maximum are set before Value in the initializer, so val
    /// must lie within min–max or the setter throws.
    /// </summary>
    private static NumericUpDown Num(decimal min, decimal max, decimal val) => new()
    {
        Minimum = min,
        Maximum = max,
        Value = val,
        DecimalPlaces = 0,
        Width = 120,
    };

    /// <summary>
    /// Appends one label/control row to a form built by NewForm. Tall rows size to their content;
    /// others are a fixed 36 px high.
    /// </summary>
    internal static void Add(TableLayoutPanel form, string label, Control c, bool tall = false)
    {
        // RowCount is incremented and its old value is used as the new row index, so rows stack in
        // call order.
        var r = form.RowCount++;
        form.RowStyles.Add(tall ? new RowStyle(SizeType.AutoSize) : new RowStyle(SizeType.Absolute, 36));
        form.Controls.Add(new Label
        {
            Text = label,
            AutoSize = true,
            Padding = new Padding(0, 8, 0, 0),
            MaximumSize = new Size(185, 0),
        }, 0, r);
        form.Controls.Add(c, 1, r);
    }

    /// <summary>Hex text box with a colour swatch and the system colour picker.</summary>
    private sealed class ColorPickerRow : Panel
    {
        /// <summary>
        /// Raised after hex text changes and after a colour is picked in the dialog.
        /// </summary>
        public event Action? ColorChanged;

        private readonly Panel _swatch = new() { Width = 36, Height = 28, BorderStyle = BorderStyle.FixedSingle };
        private readonly TextBox _hex = new() { Width = 120, Height = 28 };
        private readonly Button _btn = new() { Text = "Pick…", Width = 72, Height = 28 };

        /// <summary>
        /// Lays out swatch, hex box and picker button in one row, then shows defaultHex before the
        /// change handlers are attached, so construction raises no ColorChanged.
        /// </summary>
        public ColorPickerRow(string defaultHex)
        {
            Height = 34;
            Width = 280;
            AutoSize = true;

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            flow.Controls.Add(_swatch);
            flow.Controls.Add(_hex);
            flow.Controls.Add(_btn);
            Controls.Add(flow);

            SetHex(defaultHex);

            // Each keystroke re-colours the swatch. Partial input that does not parse shows gray
            // until the value is complete.
            _hex.TextChanged += (_, _) =>
            {
                ApplySwatchFromHex(_hex.Text);
                ColorChanged?.Invoke();
            };

            _btn.Click += (_, _) =>
            {
                // The dialog opens on the current colour. If the text cannot be parsed, it opens
                // on RGB 13, 30, 77, the same colour as #0D1E4D.
                using var dlg = new ColorDialog { FullOpen = true, Color = ParseColor(_hex.Text, Color.FromArgb(13, 30, 77)) };
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
                {
                    return;
                }

                SetHex(ToHex(dlg.Color));
                ColorChanged?.Invoke();
            };
        }

        /// <summary>
        /// Normalised form of whatever is typed, so BuildBodyJson receives "#RRGGBB" in upper case,
        /// or "#000000" for empty or too-short input.
        /// </summary>
        public string Hex => NormalizeHex(_hex.Text);

        /// <summary>
        /// Normalises and shows a colour. The text is written only when it differs, ignoring case,
        /// so setting the same colour again raises no TextChanged and no preview.
        /// </summary>
        public void SetHex(string hex)
        {
            var normalized = NormalizeHex(hex);
            if (!string.Equals(_hex.Text, normalized, StringComparison.OrdinalIgnoreCase))
            {
                _hex.Text = normalized;
            }

            ApplySwatchFromHex(normalized);
        }

        /// <summary>
        /// Shows gray when the text is not a colour ColorTranslator can parse.
        /// </summary>
        private void ApplySwatchFromHex(string hex)
        {
            _swatch.BackColor = ParseColor(hex, Color.Gray);
        }

        /// <summary>
        /// Adds a missing "#", expands 3-digit shorthand, keeps the first six digits of longer
        /// input and upper-cases the result. "abc" becomes "#AABBCC" and "#12" becomes "#000000".
        /// Characters are not checked for being hex digits.
        /// </summary>
        private static string NormalizeHex(string hex)
        {
            var t = (hex ?? "").Trim();
            if (t.Length == 0)
            {
                return "#000000";
            }

            if (!t.StartsWith('#'))
            {
                t = "#" + t;
            }

            if (t.Length == 4)
            {
                t = "#" + t[1] + t[1] + t[2] + t[2] + t[3] + t[3];
            }

            if (t.Length < 7)
            {
                return "#000000";
            }

            // Eight-digit input such as "#11223344" is cut to "#112233".
            return t[..7].ToUpperInvariant();
        }

        /// <summary>
        /// Alpha is dropped. Only red, green and blue are written as two upper-case hex digits
        /// each.
        /// </summary>
        private static string ToHex(Color c) => "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");

        /// <summary>
        /// Normalises first, then parses with ColorTranslator. Text it cannot parse returns
        /// fallback.
        /// </summary>
        private static Color ParseColor(string hex, Color fallback)
        {
            try
            {
                return ColorTranslator.FromHtml(NormalizeHex(hex));
            }
            catch
            {
                return fallback;
            }
        }
    }
}
