/*
 * Edits production bills of materials, where a finished product with an output quantity and unit
 * is linked to raw-material lines, and shows a paged, searchable list of saved BOMs in the lower
 * half of a splitter. On load it fetches the active finished products, the raw materials and the
 * unit codes, then the first list page, and then resets the editor to one blank line. Edit actions
 * load a BOM by finished-product id into the editor. Save checks every non-blank line, converts
 * its quantity into the raw material's base unit using factor maps cached per base unit from the
 * uom-hint endpoint, and posts the whole BOM. The _loadingDetail and _suppressFp flags keep
 * combo-change handlers quiet while the form fills its own controls.
 */
using System.Data;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;
using PelleVo.Services;

namespace PelleVo.UI.Forms;

public sealed class BomForm : Form
{
    /// <summary>
    /// Shared API client; every request path below first copies the session bearer token onto it.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Filled once in OnFormLoadAsync from the same list that populates the output unit combo.
    /// </summary>
    private IReadOnlyList<string> _allUoms = Array.Empty<string>();
    /// <summary>
    /// Keyed by uppercase base unit code; each inner map gives unit code to factor, with the base
    /// itself at 1. Written only by GetRelatedUomsForBaseAsync and read through
    /// GetFactorMapForBase.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, decimal>> _uomFactorsToBaseByBase = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Related unit lists keyed by uppercase base code. Any non-empty entry short-circuits later
    /// fetches, so the first raw material fetched for a base decides the list and factors for every
    /// other material sharing that base code.
    /// </summary>
    private readonly Dictionary<string, List<string>> _relatedUomsByBase = new(StringComparer.OrdinalIgnoreCase);
    private readonly TextBox _txtSearch = new()
    {
        PlaceholderText = "Item code or product name"
    };
    private readonly DataGridView _grid = new();
    private readonly GridPaginationBar _pager = new();
    /// <summary>
    /// One-based page sent to the list endpoint; reset to 1 on a new search or page size, and
    /// clamped to the server's page range after each reload.
    /// </summary>
    private int _listPage = 1;

    /// <summary>
    /// DropDown style lets the user type a code or name; the typed text is resolved to an entry on
    /// Leave and again on save.
    /// </summary>
    private readonly ComboBox _fpCombo = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 420 };
    private readonly TextBox _txtProductName = new() { ReadOnly = true };
    /// <summary>
    /// Parsed with the current culture on save and must be greater than zero.
    /// </summary>
    private readonly TextBox _txtOutQty = new() { Text = "1" };
    private readonly ComboBox _cmbOutUom = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly TextBox _txtHsn = new() { ReadOnly = true };
    private readonly TextBox _txtNotes = new();
    /// <summary>
    /// Stacks the line hosts top to bottom; its width is pinned by ApplyFixedWidths and
    /// RebuildLineHosts so it grows only vertically inside the scrolling panel.
    /// </summary>
    private readonly FlowLayoutPanel _linesHost = new() { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(0), Margin = new Padding(0) };
    private readonly Panel _linesScroll = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 0, 4, 0), Margin = new Padding(0) };
    /// <summary>
    /// Both lists are loaded once in OnFormLoadAsync; every line editor shares _rmList for its
    /// items and text matching.
    /// </summary>
    private IReadOnlyList<FinishedProductListHelper.Entry> _fpList = Array.Empty<FinishedProductListHelper.Entry>();
    private IReadOnlyList<RawMaterialListHelper.Entry> _rmList = Array.Empty<RawMaterialListHelper.Entry>();
    /// <summary>
    /// List order is the on-screen order and gives the row numbers used in save messages.
    /// </summary>
    private readonly List<BomLineEditor> _lineEditors = new();
    /// <summary>
    /// Set while the form changes the picker selection itself, so SelectedIndexChanged does not run
    /// ApplyFpSelection halfway through an update.
    /// </summary>
    private bool _suppressFp;
    /// <summary>
    /// True during ClearForNew and LoadBomDetailAsync. It blocks the picker handlers, the per-line
    /// raw-material refresh and a second edit request until the load finishes.
    /// </summary>
    private bool _loadingDetail;
    private readonly SplitContainer _split;
    /// <summary>
    /// Once true, the splitter is never repositioned automatically again, even if the window later
    /// grows.
    /// </summary>
    private bool _splitDistanceInitialized;
    private readonly SearchDebounceHelper _searchDeb;
    /// <summary>
    /// One tooltip component serves the help icon, the print icon and every line's UOMs button.
    /// </summary>
    private readonly ToolTip _toolbarTips = new();
    /// <summary>
    /// Icons handed to the grid's edit and delete columns each time binding completes.
    /// </summary>
    private readonly Image _editGlyph = ActionGlyphFactory.CreateEditGlyph(20);
    private readonly Image _deleteGlyph = ActionGlyphFactory.CreateDeleteGlyph(20);

    /// <summary>
    /// One raw-material row: a searchable material combo, a quantity box, a unit combo and
    /// remove/add/UOMs buttons in a five-column table whose first three widths match the form's
    /// caption row. BaseUom records the unit that SaveAsync converts the typed quantity into.
    /// </summary>
    private sealed class BomLineEditor
    {
        private readonly IReadOnlyList<RawMaterialListHelper.Entry> _rms;
        public readonly ComboBox RmCombo;
        public readonly TextBox Qty = new() { Width = 100 };
        /// <summary>
        /// Empty string when nothing is selected in the unit combo, which is what the blank-line
        /// and validation checks test for.
        /// </summary>
        public string UomCode => Uom.SelectedItem?.ToString() ?? "";
        public readonly ComboBox Uom = new() { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Always uppercase and non-blank once SetBaseUom has run, which the constructor does.
        /// </summary>
        public string BaseUom { get; private set; } = "PCS";
        public readonly Button BtnAdd = new() { Width = 36, Height = 30, Anchor = AnchorStyles.None };
        public readonly Button BtnUomEquiv = new() { Width = 78, Height = 30, Anchor = AnchorStyles.None };
        public readonly Button BtnRemove = new() { Width = 36, Height = 30, Anchor = AnchorStyles.None };
        public readonly TableLayoutPanel Host;

        /// <summary>
        /// preset selects the matching material, qty is placed as text unchanged, and uom becomes
        /// the initial base and the only unit offered until RefreshLineUomAsync supplies the
        /// related list.
        /// </summary>
        public BomLineEditor(IReadOnlyList<RawMaterialListHelper.Entry> rms, RawMaterialListHelper.Entry? preset, string qty, string uom)
        {
            _rms = rms;
            RmCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.CustomSource
            };
            // Autocomplete uses each entry's ToString, so typed suggestions match the text
            // displayed in the drop-down.
            var autoComplete = new AutoCompleteStringCollection();
            foreach (var e in rms)
            {
                RmCombo.Items.Add(e);
                autoComplete.Add(e.ToString());
            }
            RmCombo.AutoCompleteCustomSource = autoComplete;
            // The preset is matched by RawMaterialId rather than by reference, so any entry with
            // the same id selects the row's item; with no match the combo stays empty.
            if (preset is not null)
            {
                for (var i = 0; i < RmCombo.Items.Count; i++)
                {
                    if (RmCombo.Items[i] is RawMaterialListHelper.Entry x && x.RawMaterialId == preset.RawMaterialId)
                    {
                        RmCombo.SelectedIndex = i;
                        break;
                    }
                }
            }
            Qty.Text = qty;
            Qty.MinimumSize = new Size(100, 30);
            Qty.Margin = new Padding(0, 2, 12, 2);
            Qty.TextAlign = HorizontalAlignment.Center;
            Uom.MinimumSize = new Size(120, 30);
            Uom.Margin = new Padding(0, 2, 12, 2);
            RmCombo.MinimumSize = new Size(420, 30);
            RmCombo.Margin = new Padding(0, 2, 12, 2);
            BtnRemove.Margin = new Padding(0, 2, 6, 2);
            BtnAdd.Margin = new Padding(0, 2, 6, 2);
            BtnUomEquiv.Margin = new Padding(0, 2, 0, 2);
            BtnAdd.Image = CreateSymbolIcon('+', 16, Color.White);
            BtnRemove.Image = CreateSymbolIcon('-', 16, Color.White);
            BtnAdd.Text = "";
            BtnRemove.Text = "";
            BtnUomEquiv.Text = "UOMs";
            BtnUomEquiv.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            BtnAdd.Tag = "CompactActionButton";
            BtnRemove.Tag = "CompactActionButton";
            BtnUomEquiv.Tag = "CompactActionButton";
            BtnAdd.BackColor = Color.FromArgb(0, 140, 60);
            BtnAdd.ForeColor = Color.White;
            BtnRemove.BackColor = Color.FromArgb(200, 40, 40);
            BtnRemove.ForeColor = Color.White;
            BtnUomEquiv.BackColor = Color.FromArgb(30, 100, 180);
            BtnUomEquiv.ForeColor = Color.White;
            // Single 40 px row: material 520, quantity 150, unit 170 and buttons 184, with a
            // percent column absorbing any extra width.
            Host = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 5,
                RowCount = 1,
                Padding = new Padding(0, 4, 0, 4),
                Margin = new Padding(0, 4, 0, 4)
            };
            Host.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            Host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 520F));
            Host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            Host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
            Host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 184F));
            Host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            RmCombo.Dock = DockStyle.Fill;
            Host.Controls.Add(RmCombo, 0, 0);
            Qty.Dock = DockStyle.Fill;
            Host.Controls.Add(Qty, 1, 0);
            Uom.Dock = DockStyle.Fill;
            Host.Controls.Add(Uom, 2, 0);

            // Buttons flow left to right as remove, add, UOMs.
            var trio = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                Margin = new Padding(0, 0, 0, 0),
                Padding = new Padding(0, 0, 0, 0),
                Anchor = AnchorStyles.None
            };
            trio.Controls.Add(BtnRemove);
            trio.Controls.Add(BtnAdd);
            trio.Controls.Add(BtnUomEquiv);
            Host.Controls.Add(trio, 3, 0);
            // An empty label occupies the percent column so the fixed columns keep their widths.
            Host.Controls.Add(new Label { Dock = DockStyle.Fill }, 4, 0);

            // An explicit unit wins, then the preset's default unit, then PCS. Example: a saved
            // line with unit KG starts with base KG and the list [KG].
            var baseUom = !string.IsNullOrWhiteSpace(uom) ? uom : (preset?.DefaultUom ?? "PCS");
            SetBaseUom(baseUom, new[] { baseUom });
            ComboBoxMouseWheelHelper.SuppressClosedWheelSelection(RmCombo);
            ComboBoxMouseWheelHelper.SuppressClosedWheelSelection(Uom);
        }

        /// <summary>
        /// Draws a horizontal stroke for any symbol and adds the vertical stroke only for '+'. For
        /// size 16 the centre is 7.5 and half is max(4, 4.48) = 4.48, so strokes run from about
        /// 3.02 to 11.98. The caller owns the returned bitmap.
        /// </summary>
        private static Image CreateSymbolIcon(char symbol, int size, Color color)
        {
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var pen = new Pen(color, 2.2F) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            var cx = (size - 1) / 2F;
            var cy = (size - 1) / 2F;
            var half = Math.Max(4F, size * 0.28F);
            g.DrawLine(pen, cx - half, cy, cx + half, cy);
            if (symbol == '+')
            {
                g.DrawLine(pen, cx, cy - half, cx, cy + half);
            }
            return bmp;
        }

        /// <summary>
        /// Replaces the unit list while keeping the current choice if the new list still contains
        /// it; otherwise the base is chosen. Example: ML selected and related [LTR, ML] keeps ML;
        /// with related [KG, GM] it picks the base instead.
        /// </summary>
        public void SetBaseUom(string baseUom, IReadOnlyList<string> related)
        {
            BaseUom = string.IsNullOrWhiteSpace(baseUom) ? "PCS" : baseUom.Trim().ToUpperInvariant();
            // The current selection is read before Items.Clear below wipes it.
            var picked = string.IsNullOrWhiteSpace(UomCode) ? BaseUom : UomCode;
            if (!related.Any(x => string.Equals(x, picked, StringComparison.OrdinalIgnoreCase)))
            {
                picked = BaseUom;
            }
            Uom.Items.Clear();
            foreach (var code in related)
            {
                Uom.Items.Add(code);
            }
            UomListHelper.SelectCodeInCombo(Uom, picked);
        }

        /// <summary>
        /// Returns the selected entry, or else matches the typed text. All five tests sit in one
        /// predicate evaluated in list order, so the first entry passing any test wins, not the
        /// best match. Example: typing AB returns an item coded ABC if it comes before an item
        /// coded AB. Returns null on blank or unmatched text.
        /// </summary>
        public RawMaterialListHelper.Entry? ResolveRawMaterial()
        {
            if (RmCombo.SelectedItem is RawMaterialListHelper.Entry e)
            {
                return e;
            }
            var text = RmCombo.Text.Trim();
            if (text.Length == 0)
            {
                return null;
            }
            var match = _rms.FirstOrDefault(x =>
                string.Equals(x.ItemCode, text, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.MaterialName, text, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.ToString(), text, StringComparison.OrdinalIgnoreCase) ||
                x.ItemCode.StartsWith(text, StringComparison.OrdinalIgnoreCase) ||
                x.MaterialName.StartsWith(text, StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                return null;
            }
            // Keep the combo in sync so subsequent reads (e.g. RefreshLineUomAsync) see the picked item.
            for (var i = 0; i < RmCombo.Items.Count; i++)
            {
                if (RmCombo.Items[i] is RawMaterialListHelper.Entry x && x.RawMaterialId == match.RawMaterialId)
                {
                    RmCombo.SelectedIndex = i;
                    break;
                }
            }
            return match;
        }

        /// <summary>
        /// Disposing the table also disposes the child controls it contains; callers remove the
        /// editor from _lineEditors themselves.
        /// </summary>
        public void DisposeHost()
        {
            Host.Dispose();
        }
    }

    /// <summary>
    /// Builds the whole layout: a 62 px toolbar row (search and help icon on the left, print and
    /// action buttons on the right) above a horizontal splitter whose top holds the product header
    /// and raw-material lines and whose bottom holds the saved-BOM grid and pager.
    /// </summary>
    public BomForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Production Mapping (BOM)";
        Width = 1000;
        Height = 640;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(0, 560);

        var titleFont = new Font("Segoe UI", 11f, FontStyle.Bold);
        var fontLabel = new Font("Segoe UI", 9f, FontStyle.Regular);
        var fontInput = new Font("Segoe UI", 10f, FontStyle.Regular);

        // The left column takes the remaining width and the right column sizes to the buttons.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(12, 10, 12, 10),
            Margin = new Padding(0)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _txtSearch.BorderStyle = BorderStyle.FixedSingle;
        _txtSearch.Multiline = false;
        _txtSearch.MinimumSize = new Size(200, 32);
        _txtSearch.Dock = DockStyle.Fill;
        _txtSearch.Margin = new Padding(0, 4, 10, 4);
        _txtSearch.Font = fontInput;

        var searchRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // Inside a flow row the fixed 280 px width governs, replacing the Fill docking set a few
        // lines earlier.
        _txtSearch.Dock = DockStyle.None;
        _txtSearch.Width = 280;
        searchRow.Controls.Add(_txtSearch);
        var helpPic = new PictureBox
        {
            Image = HelpIconFactory.Create(22),
            SizeMode = PictureBoxSizeMode.CenterImage,
            Size = new Size(28, 32),
            Cursor = Cursors.Hand,
            Margin = new Padding(8, 0, 0, 0)
        };
        helpPic.Click += (_, _) => ShowBomHelp();
        _toolbarTips.SetToolTip(helpPic, "How to use Production Mapping (BOM)");
        searchRow.Controls.Add(helpPic);
        layout.Controls.Add(searchRow, 0, 0);

        var btns = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = false,
            Margin = new Padding(0),
            Padding = new Padding(0),
            Anchor = AnchorStyles.Right,
            AutoSize = true
        };

        var printPic = new PictureBox
        {
            Image = PrintIconFactory.Create(36),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(44, 44),
            Cursor = Cursors.Hand,
            Margin = new Padding(10, 0, 0, 0)
        };
        printPic.Click += (_, _) => PrintGrid();
        _toolbarTips.SetToolTip(printPic, AppShortcuts.PrintToolTip);
        btns.Controls.Add(printPic);

        // Adds a button to the right-hand toolbar; primary marks it with the Primary tag.
        void AddBtn(string text, EventHandler h, bool primary = false)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(96, 34)
            };
            if (primary)
            {
                b.Tag = "Primary";
            }
            b.Click += h;
            b.Margin = new Padding(6, 4, 0, 4);
            b.Font = fontInput;
            btns.Controls.Add(b);
        }

        // Wraps an input in a two-row cell with the caption above. It overwrites the input's dock,
        // margin and font, so settings made on those properties earlier are replaced.
        Control Field(string label, Control input)
        {
            var cell = new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = 2,
                Dock = DockStyle.Fill,
                AutoSize = true,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            cell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            cell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var caption = new Label
            {
                Text = label,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4),
                Font = fontLabel
            };
            input.Dock = DockStyle.Top;
            input.Margin = new Padding(0, 0, 0, 10);
            input.Font = fontInput;
            cell.Controls.Add(caption, 0, 0);
            cell.Controls.Add(input, 0, 1);
            return cell;
        }

        AddBtn("Add", (_, _) => ClearForNew(), primary: true);
        // Save runs fire-and-forget so the click handler returns at once; SaveAsync shows its own
        // messages.
        AddBtn(AppShortcuts.WithShortcut("Save", "Ctrl+S"), (_, _) => _ = SaveAsync());
        AddBtn("Export CSV", (_, _) => ExportCsv());
        AddBtn("Export Excel", (_, _) => ExportExcel());
        // Resets only the search box and the list page; the editor contents are left as they are.
        AddBtn("Clear", async (_, _) => await ClearAndReloadAsync().ConfigureAwait(true));
        layout.Controls.Add(btns, 1, 0);

        // After 380 ms without typing, the list goes back to page 1 and reloads with the new
        // search text.
        _searchDeb = new SearchDebounceHelper(_txtSearch, () =>
        {
            _listPage = 1;
            _ = ReloadListAsync();
        }, 380);

        _fpCombo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _fpCombo.AutoCompleteSource = AutoCompleteSource.CustomSource;
        _fpCombo.MinimumSize = new Size(120, 32);
        _txtOutQty.MinimumSize = new Size(60, 32);
        _cmbOutUom.MinimumSize = new Size(90, 32);
        _txtNotes.Multiline = false;
        _txtNotes.MinimumSize = new Size(120, 32);

        // Two rows of three fields: code, name and HSN, then quantity, unit and notes.
        var headerGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 3,
            AutoSize = true,
            Padding = new Padding(12, 6, 12, 6),
            Margin = new Padding(0)
        };
        headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
        headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
        headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));

        headerGrid.Controls.Add(Field("Item Code", _fpCombo), 0, 0);
        headerGrid.Controls.Add(Field("Product Name", _txtProductName), 1, 0);
        headerGrid.Controls.Add(Field("HSN Code", _txtHsn), 2, 0);
        headerGrid.Controls.Add(Field("Qty", _txtOutQty), 0, 1);
        headerGrid.Controls.Add(Field("UOM", _cmbOutUom), 1, 1);
        headerGrid.Controls.Add(Field("Notes", _txtNotes), 2, 1);

        var headerGroup = new GroupBox
        {
            Text = "Product Details",
            Font = titleFont,
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(10, 8, 10, 10),
            Margin = new Padding(0)
        };
        headerGroup.Controls.Add(headerGrid);

        var linesGroup = new GroupBox
        {
            Text = "Raw Materials",
            Font = titleFont,
            Dock = DockStyle.Fill,
            AutoSize = false,
            MinimumSize = new Size(0, 180),
            Padding = new Padding(12, 10, 12, 12),
            Margin = new Padding(0)
        };

        // Caption widths repeat the line editor's first three column widths so the captions sit
        // above the inputs.
        var rmHeaderRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = false, Height = 24, ColumnCount = 5, Margin = new Padding(0, 0, 0, 6), Padding = new Padding(0) };
        rmHeaderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 520F));
        rmHeaderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        rmHeaderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
        rmHeaderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 158F));
        rmHeaderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        rmHeaderRow.Controls.Add(MakeHeaderLabel("Raw Material", ContentAlignment.MiddleLeft), 0, 0);
        rmHeaderRow.Controls.Add(MakeHeaderLabel("Qty", ContentAlignment.MiddleCenter), 1, 0);
        rmHeaderRow.Controls.Add(MakeHeaderLabel("Unit", ContentAlignment.MiddleCenter), 2, 0);
        rmHeaderRow.Controls.Add(MakeHeaderLabel("Action", ContentAlignment.MiddleCenter), 3, 0);
        rmHeaderRow.Controls.Add(new Label { Dock = DockStyle.Fill }, 4, 0);

        _linesHost.Dock = DockStyle.Top;
        _linesHost.AutoSize = true;
        _linesHost.WrapContents = false;
        _linesScroll.Controls.Add(_linesHost);
        linesGroup.Controls.Add(_linesScroll);
        // The Fill scroll panel is added before the Top caption row so the caption claims its
        // strip first and the scroll area takes the rest.
        linesGroup.Controls.Add(rmHeaderRow);

        Label MakeHeaderLabel(string t, ContentAlignment align) => new()
        {
            Text = t,
            AutoSize = false,
            Height = 22,
            Dock = DockStyle.Fill,
            TextAlign = align,
            Font = fontLabel,
            Margin = new Padding(0, 0, 0, 0)
        };

        var topPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
            Padding = new Padding(0)
        };
        topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        topPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        topPanel.Controls.Add(headerGroup, 0, 0);
        topPanel.Controls.Add(linesGroup, 0, 1);

        // Pins the caption row, the lines host and every line to one width: the scroll panel's
        // client width minus the scrollbar when shown, minus 8, but at least 100. Example: client
        // 1000 with a 17 px scrollbar gives 975.
        void ApplyFixedWidths()
        {
            var scrollbar = _linesScroll.VerticalScroll.Visible
                ? SystemInformation.VerticalScrollBarWidth
                : 0;
            var w = Math.Max(100, _linesScroll.ClientSize.Width - scrollbar - 8);
            rmHeaderRow.Width = w;
            _linesHost.Width = w;
            foreach (var line in _lineEditors)
            {
                line.Host.Width = w;
            }
        }

        // Any of the three containers resizing re-runs the width calculation.
        _linesScroll.Resize += (_, _) => ApplyFixedWidths();
        linesGroup.Resize += (_, _) => ApplyFixedWidths();
        topPanel.Resize += (_, _) => ApplyFixedWidths();

        _grid.Dock = DockStyle.Fill;
        // The grid stays editable at grid level; the helper at the end of DataBindingComplete
        // marks the data columns read-only per column.
        _grid.ReadOnly = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the handlers need
        // because they touch controls.
        _grid.CellDoubleClick += async (_, e) => await OnListGridCellDoubleClickAsync(e).ConfigureAwait(true);
        _grid.CellContentClick += async (_, e) => await OnListGridCellContentClickAsync(e).ConfigureAwait(true);
        _grid.KeyDown += async (_, e) => await OnListGridKeyDownAsync(e).ConfigureAwait(true);
        // Runs after every rebinding: hides the id columns and aligns columns by substrings of
        // their property names. Rules run in order, so later ones win; a column containing both
        // Qty and Product ends left-aligned. It then ensures the 44 px edit and delete icon
        // columns.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            _grid.RowTemplate.Height = 30;
            _grid.DefaultCellStyle.Padding = new Padding(6, 2, 6, 2);
            foreach (DataGridViewColumn col in _grid.Columns)
            {
                var p = col.DataPropertyName ?? "";
                if (p.Equals("FinishedProductId", StringComparison.OrdinalIgnoreCase) ||
                    p.Equals("BomHeaderId", StringComparison.OrdinalIgnoreCase))
                {
                    col.Visible = false;
                }
                if (p.Contains("Qty", StringComparison.OrdinalIgnoreCase) ||
                    p.Contains("Uom", StringComparison.OrdinalIgnoreCase))
                {
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                }
                if (p.Contains("Name", StringComparison.OrdinalIgnoreCase) ||
                    p.Contains("Product", StringComparison.OrdinalIgnoreCase))
                {
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                }
                if (p.Contains("Amount", StringComparison.OrdinalIgnoreCase) ||
                    p.Contains("Price", StringComparison.OrdinalIgnoreCase))
                {
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }

            GridActionColumnHelper.EnsureEditDeleteIconColumns(_grid, _editGlyph, _deleteGlyph, 44);
            GridActionColumnHelper.SetDataColumnsReadOnly(_grid, readOnlyExceptChrome: true);
        };
        _pager.Dock = DockStyle.Fill;
        // A page click keeps the chosen page, while a page-size change returns to page 1 because
        // old page numbers no longer line up.
        _pager.PageRequested += async (_, p) =>
        {
            _listPage = p;
            await ReloadListAsync().ConfigureAwait(true);
        };
        _pager.PageSizeChanged += async (_, _) =>
        {
            _listPage = 1;
            await ReloadListAsync().ConfigureAwait(true);
        };

        // Skipped while the form sets the picker itself or is loading a BOM.
        _fpCombo.SelectedIndexChanged += (_, _) =>
        {
            if (_suppressFp || _loadingDetail)
            {
                return;
            }
            ApplyFpSelection();
        };
        // Typed text is resolved and selected before the name, HSN and unit are filled; this is
        // skipped while a BOM is loading.
        _fpCombo.Leave += (_, _) =>
        {
            if (_loadingDetail)
            {
                return;
            }
            EnsureFinishedProductSelectedFromText();
            ApplyFpSelection();
        };

        // Horizontal orientation puts the editor in Panel1 on top (at least 420 px) and the saved
        // list in Panel2 below (at least 150 px).
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            FixedPanel = FixedPanel.None,
            Panel1MinSize = 420,
            Panel2MinSize = 150
        };
        _split.Panel1.Controls.Add(topPanel);

        var grp = new Label { Text = "Saved Items", Dock = DockStyle.Top, AutoSize = true, Font = titleFont, Margin = new Padding(0, 0, 0, 8) };
        var savedLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12, 10, 12, 10) };
        savedLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        savedLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        savedLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        savedLayout.Controls.Add(grp, 0, 0);
        savedLayout.Controls.Add(_grid, 0, 1);
        savedLayout.Controls.Add(_pager, 0, 2);
        _split.Panel2.Controls.Add(savedLayout);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(12) };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.Controls.Add(layout, 0, 0);
        root.Controls.Add(_split, 0, 1);
        Controls.Add(root);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        ComboBoxMouseWheelHelper.SuppressClosedWheelSelection(this);
        ComboBoxMouseWheelHelper.SuppressClosedWheelSelection(_fpCombo);
        ComboBoxMouseWheelHelper.SuppressClosedWheelSelection(_cmbOutUom);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, layout, root.Padding);
        GridScreenWidthHelper.ApplyMinimumFromControlRow(this, _pager, root.Padding);

        // F5 reloads; Ctrl+N, Ctrl+S and Ctrl+P clear, save and print; Ctrl+Shift+C, X and L
        // export CSV, export Excel and clear the search.
        AppShortcuts.Attach(this,
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.F5, Modifiers = Keys.None, Execute = () => _ = ReloadListAsync() },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.N, Modifiers = Keys.Control, Execute = ClearForNew },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.S, Modifiers = Keys.Control, Execute = () => _ = SaveAsync() },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.P, Modifiers = Keys.Control, Execute = PrintGrid },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.C, Modifiers = Keys.Control | Keys.Shift, Execute = ExportCsv },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.X, Modifiers = Keys.Control | Keys.Shift, Execute = ExportExcel },
            new AppShortcuts.ShortcutBinding { KeyCode = Keys.L, Modifiers = Keys.Control | Keys.Shift, Execute = () => _ = ClearAndReloadAsync() });

        Load += async (_, _) => await OnFormLoadAsync().ConfigureAwait(true);
        // Stops the debounce helper when the form closes.
        FormClosed += (_, _) => _searchDeb.Dispose();
        // BeginInvoke defers the sizing until pending layout has run, so widths and the splitter
        // use final client sizes.
        Shown += (_, _) =>
        {
            BeginInvoke(new Action(() =>
            {
                ApplyFixedWidths();
                ApplySafeSplitterDistance();
            }));
        };
        // Keeps retrying the splitter placement on resize until one attempt succeeds.
        _split.SizeChanged += (_, _) =>
        {
            if (!_splitDistanceInitialized)
            {
                ApplySafeSplitterDistance();
            }
        };
    }

    private async Task ClearAndReloadAsync()
    {
        _txtSearch.Clear();
        _listPage = 1;
        await ReloadListAsync().ConfigureAwait(true);
    }

    private void ExportCsv()
    {
        GridExportHelper.TryExportCsv(this, _grid, "bom-list.csv");
    }

    private void ExportExcel()
    {
        GridExportHelper.TryExportExcel(this, _grid, "BOM list", "bom-list.xlsx");
    }

    private void PrintGrid()
    {
        GridPrintHelper.PrintDataGridView(this, _grid, Text);
    }

    /// <summary>
    /// Header cells (index -1) and the icon columns are ignored; icon clicks go through
    /// CellContentClick instead.
    /// </summary>
    private async Task OnListGridCellDoubleClickAsync(DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        if (GridActionColumnHelper.IsChromeColumn(_grid.Columns[e.ColumnIndex])) return;
        if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row)) return;
        await EditFromRowAsync(row).ConfigureAwait(true);
    }

    /// <summary>
    /// Dispatches on the names carried by the edit and delete icon columns; clicks on other columns
    /// do nothing.
    /// </summary>
    private async Task OnListGridCellContentClickAsync(DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0) return;
        if (!GridActionColumnHelper.TryGetRowData(_grid, e.RowIndex, out var row)) return;
        var name = _grid.Columns[e.ColumnIndex].Name;
        if (string.Equals(name, "__cb_edit", StringComparison.Ordinal))
        {
            await EditFromRowAsync(row).ConfigureAwait(true);
        }
        else if (string.Equals(name, "__cb_delete", StringComparison.Ordinal))
        {
            await DeleteFromRowAsync(row).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// F2 edits and Delete deletes the current row; Handled stops the grid's own handling of those
    /// keys.
    /// </summary>
    private async Task OnListGridKeyDownAsync(KeyEventArgs e)
    {
        if (_grid.CurrentRow is null) return;
        if (!GridActionColumnHelper.TryGetRowData(_grid, _grid.CurrentRow.Index, out var row)) return;
        if (e.KeyCode == Keys.F2)
        {
            e.Handled = true;
            await EditFromRowAsync(row).ConfigureAwait(true);
        }
        else if (e.KeyCode == Keys.Delete)
        {
            e.Handled = true;
            await DeleteFromRowAsync(row).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Ignored while a load or reset is in progress. The editor is loaded by finished-product id,
    /// which is what the detail endpoint takes.
    /// </summary>
    private async Task EditFromRowAsync(DataRow row)
    {
        if (_loadingDetail)
        {
            return;
        }

        if (!TryGetBomFromRow(row, out var bomHeaderId, out var id))
        {
            MessageBox.Show(this, "Could not read BOM row.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        await LoadBomDetailAsync(id).ConfigureAwait(true);
    }

    /// <summary>
    /// Needs a positive BomHeaderId and a Yes confirmation. On success the list reloads and the
    /// editor resets; on failure only the server message is shown. The busy state is always
    /// released in finally.
    /// </summary>
    private async Task DeleteFromRowAsync(DataRow row)
    {
        if (!row.Table.Columns.Contains("BomHeaderId"))
        {
            return;
        }

        if (!int.TryParse(row["BomHeaderId"]?.ToString(), out var id) || id <= 0)
        {
            return;
        }
        if (MessageBox.Show(this, "Delete this BOM?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        FormBusy.Enter(this, "Deleting…");
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var del = await _api.DeleteAsync($"/inventory/bom/{id}").ConfigureAwait(true);
            MessageBox.Show(this, del.Message, del.Success ? "OK" : "Error", MessageBoxButtons.OK, del.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            if (del.Success)
            {
                await ReloadListAsync().ConfigureAwait(true);
                ClearForNew();
            }
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// The header id is parsed when its column exists and stays 0 otherwise; the result depends
    /// only on a positive FinishedProductId. Example: BomHeaderId blank and FinishedProductId "12"
    /// gives true with header id 0.
    /// </summary>
    private static bool TryGetBomFromRow(DataRow row, out int bomHeaderId, out int finishedProductId)
    {
        bomHeaderId = 0;
        finishedProductId = 0;
        if (row.Table.Columns.Contains("BomHeaderId"))
        {
            int.TryParse(row["BomHeaderId"]?.ToString(), out bomHeaderId);
        }

        return row.Table.Columns.Contains("FinishedProductId") &&
               int.TryParse(row["FinishedProductId"]?.ToString(), out finishedProductId) &&
               finishedProductId > 0;
    }

    /// <summary>
    /// Places the splitter at 68% of the height, capped at 640 and clamped between Panel1MinSize
    /// and height minus splitter minus Panel2MinSize. Example: height 900 with a 4 px splitter
    /// gives 612 within [420, 746]; height 1200 gives 816, capped to 640; height 560 gives a
    /// maximum of 406 below 420, so it waits.
    /// </summary>
    private void ApplySafeSplitterDistance()
    {
        if (_splitDistanceInitialized)
        {
            return;
        }

        try
        {
            var total = _split.Height;
            if (total < 60)
            {
                return;
            }

            var splitter = _split.SplitterWidth;
            var maxDistanceByP2 = total - splitter - _split.Panel2MinSize;
            var minDistance = _split.Panel1MinSize;
            if (maxDistanceByP2 < minDistance)
            {
                // Not enough room for both panel minimums right now.
                // Keep current positions and re-apply when layout has grown.
                return;
            }

            // The cap keeps the list area growing on tall windows instead of the editor.
            var desiredTop = Math.Min(640, (int)(total * 0.68));
            _split.SplitterDistance = Math.Clamp(desiredTop, minDistance, maxDistanceByP2);
            _splitDistanceInitialized = true;
        }
        catch (InvalidOperationException)
        {
            // Additional layout transitions can invalidate state; retry on next resize.
        }
    }

    /// <summary>
    /// Order matters: the product and raw-material lists must exist before the picker is filled and
    /// before ClearForNew builds its first line, and the output unit combo must hold items before
    /// ClearForNew selects index 0.
    /// </summary>
    private async Task OnFormLoadAsync()
    {
        FormBusy.Enter(this, "Loading…");
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            _fpList = await FinishedProductListHelper.LoadActiveAsync(_api).ConfigureAwait(true);
            _rmList = await RawMaterialListHelper.LoadActiveAsync(_api).ConfigureAwait(true);
            LoadFinishedProductPicker(selectNone: true);
            var uoms = (await UomListHelper.LoadUomCodesAsync(_api).ConfigureAwait(true)).ToList();
            _allUoms = uoms;

            _cmbOutUom.Items.Clear();
            foreach (var u in uoms)
            {
                _cmbOutUom.Items.Add(u);
            }
            if (_cmbOutUom.Items.Count > 0)
            {
                _cmbOutUom.SelectedIndex = 0;
            }

            await ReloadListAsync().ConfigureAwait(true);
            ClearForNew();
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Raising _loadingDetail keeps the picker and line handlers from firing during the reset. The
    /// editor always ends with exactly one blank line.
    /// </summary>
    private void ClearForNew()
    {
        _loadingDetail = true;
        _grid.ClearSelection();

        LoadFinishedProductPicker(selectNone: true);
        _txtProductName.Clear();
        _txtHsn.Clear();
        _txtNotes.Clear();
        _txtOutQty.Text = "1";
        if (_cmbOutUom.Items.Count > 0)
        {
            _cmbOutUom.SelectedIndex = 0;
        }

        ClearLines();
        AddBomLine(null, "", "");
        _loadingDetail = false;
    }

    /// <summary>
    /// Each host is disposed before the list and container are emptied.
    /// </summary>
    private void ClearLines()
    {
        foreach (var r in _lineEditors)
        {
            r.DisposeHost();
        }
        _lineEditors.Clear();
        _linesHost.Controls.Clear();
    }

    /// <summary>
    /// Rebuilds the picker items from _fpList. keepId is read before Items.Clear so the previous
    /// product can be selected again unless selectNone asks for a blank picker. Selection changes
    /// happen under _suppressFp, and ApplyFpSelection runs once afterwards only when something ends
    /// up selected.
    /// </summary>
    private void LoadFinishedProductPicker(bool selectNone = false)
    {
        var keepId = (_fpCombo.SelectedItem as FinishedProductListHelper.Entry)?.FinishedProductId;

        _suppressFp = true;
        _fpCombo.Items.Clear();
        var auto = new AutoCompleteStringCollection();
        foreach (var e in _fpList)
        {
            _fpCombo.Items.Add(e);
            auto.Add(e.ToString());
        }

        _fpCombo.AutoCompleteCustomSource = auto;

        if (selectNone)
        {
            _fpCombo.SelectedIndex = -1;
            _fpCombo.Text = "";
        }
        else if (keepId is > 0)
        {
            for (var i = 0; i < _fpCombo.Items.Count; i++)
            {
                if (_fpCombo.Items[i] is FinishedProductListHelper.Entry e && e.FinishedProductId == keepId.Value)
                {
                    _fpCombo.SelectedIndex = i;
                    break;
                }
            }
        }

        _suppressFp = false;
        if (_fpCombo.SelectedIndex >= 0)
        {
            ApplyFpSelection();
        }
    }

    /// <summary>
    /// Same matching as ResolveRawMaterial: the selected item wins, otherwise the first product in
    /// _fpList passing any of the exact or prefix tests, or null for blank or unmatched text.
    /// </summary>
    private FinishedProductListHelper.Entry? ResolveFinishedProductFromText()
    {
        if (_fpCombo.SelectedItem is FinishedProductListHelper.Entry picked)
        {
            return picked;
        }

        var text = _fpCombo.Text.Trim();
        if (text.Length == 0)
        {
            return null;
        }

        return _fpList.FirstOrDefault(e =>
            string.Equals(e.ItemCode, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.ProductName, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.ToString(), text, StringComparison.OrdinalIgnoreCase) ||
            e.ItemCode.StartsWith(text, StringComparison.OrdinalIgnoreCase) ||
            e.ProductName.StartsWith(text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Selects the resolved product under suppression, so the caller must apply the selection
    /// itself, as the Leave handler does. The early return inside try still runs finally, so the
    /// flag is always cleared.
    /// </summary>
    private void EnsureFinishedProductSelectedFromText()
    {
        var resolved = ResolveFinishedProductFromText();
        if (resolved is null)
        {
            return;
        }

        _suppressFp = true;
        try
        {
            for (var i = 0; i < _fpCombo.Items.Count; i++)
            {
                if (_fpCombo.Items[i] is FinishedProductListHelper.Entry x && x.FinishedProductId == resolved.FinishedProductId)
                {
                    _fpCombo.SelectedIndex = i;
                    return;
                }
            }
        }
        finally
        {
            _suppressFp = false;
        }
    }

    /// <summary>
    /// Fills the read-only name and HSN and overwrites the output unit with the product's default;
    /// with no product selected it clears name and HSN only.
    /// </summary>
    private void ApplyFpSelection()
    {
        if (_fpCombo.SelectedItem is not FinishedProductListHelper.Entry e)
        {
            _txtProductName.Clear();
            _txtHsn.Clear();
            return;
        }

        _txtProductName.Text = e.ProductName;
        _txtHsn.Text = e.HsnCode;
        UomListHelper.SelectCodeInCombo(_cmbOutUom, e.DefaultUom);
    }

    /// <summary>
    /// Creates a line, wires its handlers and inserts it at insertIndex when that lies in 0..Count;
    /// otherwise it appends the line.
    /// </summary>
    private void AddBomLine(RawMaterialListHelper.Entry? preset, string qty, string uom, int? insertIndex = null)
    {
        var ed = new BomLineEditor(_rmList, preset, qty, uom);
        // During a load the change is ignored; LoadBomDetailAsync refreshes lines itself
        // afterwards.
        ed.RmCombo.SelectedIndexChanged += async (_, _) =>
        {
            if (_loadingDetail)
            {
                return;
            }

            await RefreshLineUomAsync(ed).ConfigureAwait(true);
        };
        ed.BtnAdd.Click += (_, _) =>
        {
            if (ed.ResolveRawMaterial() is null)
            {
                MessageBox.Show(this, "Select a raw material before adding a new row.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!decimal.TryParse(ed.Qty.Text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var qty) || qty <= 0)
            {
                MessageBox.Show(this, "Enter a valid quantity before adding a new row.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(ed.UomCode))
            {
                MessageBox.Show(this, "Select UOM before adding a new row.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var sourceIndex = _lineEditors.IndexOf(ed);
            if (sourceIndex < 0)
            {
                MessageBox.Show(this, "Could not add row. Please try again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            AddBomLine(null, "", "", sourceIndex + 1);
        };
        // Capture `rm` lazily so the user can fill in / change the raw material for this row and
        // still view equivalents without first putting the row into saved state.
        ed.BtnUomEquiv.Click += async (_, _) =>
        {
            await ShowLineUomEquivalentsAsync(ed).ConfigureAwait(true);
        };
        _toolbarTips.SetToolTip(ed.BtnUomEquiv, "Show this line quantity converted to related units (LTR, ML, etc.)");
        // Refuses to remove the last remaining line, so the editor always has at least one.
        ed.BtnRemove.Click += (_, _) =>
        {
            if (_lineEditors.IndexOf(ed) < 0)
            {
                MessageBox.Show(this, "Could not remove row. Please try again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_lineEditors.Count <= 1)
            {
                MessageBox.Show(this, "At least one raw material line is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ed.DisposeHost();
            _lineEditors.Remove(ed);
            RebuildLineHosts();
        };

        if (insertIndex is { } idx && idx >= 0 && idx <= _lineEditors.Count)
        {
            _lineEditors.Insert(idx, ed);
        }
        else
        {
            _lineEditors.Add(ed);
        }
        RebuildLineHosts();
        // The theme is applied to the whole form again so the newly created controls get styled.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        // Outside a load, a preset material fetches its unit list in the background.
        if (!_loadingDetail && ed.RmCombo.SelectedItem is RawMaterialListHelper.Entry)
        {
            _ = RefreshLineUomAsync(ed);
        }
    }

    /// <summary>
    /// Re-adds every host in list order at one width (at least 200), forces layout up to the
    /// splitter panel, and scrolls to the last line even when the new row was inserted in the
    /// middle.
    /// </summary>
    private void RebuildLineHosts()
    {
        _linesHost.SuspendLayout();
        _linesHost.Controls.Clear();
        var width = Math.Max(200, _linesScroll.ClientSize.Width - (_linesScroll.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0) - 8);
        foreach (var r in _lineEditors)
        {
            r.Host.Width = width;
            _linesHost.Controls.Add(r.Host);
        }
        _linesHost.Width = width;
        _linesHost.ResumeLayout(true);
        _linesHost.PerformLayout();
        _linesScroll.PerformLayout();
        _split.Panel1.PerformLayout();
        if (_lineEditors.Count > 0)
        {
            var last = _lineEditors[_lineEditors.Count - 1].Host;
            _linesScroll.ScrollControlIntoView(last);
        }
    }

    /// <summary>
    /// Shows the line quantity in every unit related to its base. Each conversion uses qty × target
    /// factor ÷ source factor, so a factor reads as units per one base unit. Example: LTR 1 and ML
    /// 1000 with 2 ML gives LTR 0.002. Units that cannot be converted show a dash.
    /// </summary>
    private async Task ShowLineUomEquivalentsAsync(BomLineEditor ed)
    {
        var rm = ed.ResolveRawMaterial();
        if (rm is null)
        {
            MessageBox.Show(this, "Select a raw material first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!decimal.TryParse(ed.Qty.Text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var qty) || qty <= 0)
        {
            MessageBox.Show(this, "Enter a valid quantity on this line first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(ed.UomCode))
        {
            MessageBox.Show(this, "Select UOM on this line first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var selectedUom = ed.UomCode.Trim();
        var baseUom = string.IsNullOrWhiteSpace(ed.BaseUom) ? rm.DefaultUom : ed.BaseUom;

        FormBusy.Enter(this, "Loading…");
        try
        {
            // Called for its effect of filling both caches; the related list is then read back
            // from the cache.
            await GetRelatedUomsForBaseAsync(baseUom, rm.RawMaterialId).ConfigureAwait(true);
            var factorMap = GetFactorMapForBase(baseUom);
            var baseKey = baseUom.Trim().ToUpperInvariant();
            if (!_relatedUomsByBase.TryGetValue(baseKey, out var allUoms) || allUoms.Count <= 0)
            {
                allUoms = new List<string> { selectedUom };
            }

            // One row per related unit in cache order, so the base unit comes first.
            var rows = new List<(string Uom, string Value)>();
            foreach (var u in allUoms)
            {
                if (TryConvertBetweenRelatedUoms(qty, selectedUom, u, factorMap, out var converted))
                {
                    rows.Add((u, FormatEquivQty(converted)));
                }
                else
                {
                    rows.Add((u, "—"));
                }
            }

            var itemLine = string.IsNullOrEmpty(rm.ItemCode)
                ? rm.MaterialName
                : rm.ItemCode + " — " + rm.MaterialName;
            var qtyUom = FormatEquivQty(qty) + " " + selectedUom;
            Dialogs.RmStockUomEquivalentsDialog.ShowForQuantity(this, itemLine, qtyUom, rows);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Up to six decimals with trailing zeros dropped and an invariant point. Example: 0.0020000
    /// gives 0.002, and 1.23456789 gives 1.234568.
    /// </summary>
    private static string FormatEquivQty(decimal q) =>
        q.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The base comes from the hint's uom string when present and non-blank, otherwise from the
    /// material's default unit. With an empty cache this makes two hint requests, one here and one
    /// inside GetRelatedUomsForBaseAsync.
    /// </summary>
    private async Task RefreshLineUomAsync(BomLineEditor line)
    {
        // No selected material resets the line to a PCS-only list.
        if (line.RmCombo.SelectedItem is not RawMaterialListHelper.Entry rm)
        {
            line.SetBaseUom("PCS", new[] { "PCS" });
            return;
        }

        var baseUom = rm.DefaultUom;
        _api.SetBearerToken(SessionContext.BearerToken);
        var hint = await _api.GetAsync("/inventory/raw-material-uom-hint", CancellationToken.None, new Dictionary<string, string>
        {
            ["rawMaterialId"] = rm.RawMaterialId.ToString()
        }).ConfigureAwait(true);
        if (hint.Success && hint.Data is { } h &&
            h.TryGetProperty("uom", out var uEl) &&
            uEl.ValueKind == JsonValueKind.String)
        {
            var u = uEl.GetString()?.Trim();
            if (!string.IsNullOrEmpty(u))
            {
                baseUom = u;
            }
        }

        var related = await GetRelatedUomsForBaseAsync(baseUom, rm.RawMaterialId).ConfigureAwait(true);
        line.SetBaseUom(baseUom, related);
    }

    /// <summary>
    /// Returns the cached list for the base, or builds one from the hint: the base first, then
    /// relatedUoms uppercased without duplicates. Factors start at base = 1; each factorToBase
    /// entry is stored, with non-numbers and values ≤ 0 becoming 1. A failed hint still caches
    /// [base] with {base: 1}.
    /// </summary>
    private async Task<IReadOnlyList<string>> GetRelatedUomsForBaseAsync(string baseUom, int rawMaterialId)
    {
        var baseCode = string.IsNullOrWhiteSpace(baseUom) ? "PCS" : baseUom.Trim().ToUpperInvariant();
        if (_relatedUomsByBase.TryGetValue(baseCode, out var cached) && cached.Count > 0)
        {
            return cached;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var hint = await _api.GetAsync("/inventory/raw-material-uom-hint", CancellationToken.None, new Dictionary<string, string>
        {
            ["rawMaterialId"] = rawMaterialId.ToString()
        }).ConfigureAwait(true);

        var list = new List<string> { baseCode };
        // Example: base LTR, relatedUoms [ml, ltr] and factorToBase {ML: 1000} give the list [LTR,
        // ML] and factors {LTR: 1, ML: 1000}.
        var factors = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase) { [baseCode] = 1m };
        if (hint.Success && hint.Data is { } h)
        {
            if (h.TryGetProperty("relatedUoms", out var ru) && ru.ValueKind == JsonValueKind.Array)
            {
                foreach (var x in ru.EnumerateArray())
                {
                    var code = x.GetString()?.Trim().ToUpperInvariant();
                    if (!string.IsNullOrWhiteSpace(code) && !list.Contains(code, StringComparer.OrdinalIgnoreCase))
                    {
                        list.Add(code);
                    }
                }
            }
            if (h.TryGetProperty("factorToBase", out var ftb) && ftb.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in ftb.EnumerateObject())
                {
                    var code = p.Name.Trim().ToUpperInvariant();
                    if (code.Length == 0)
                    {
                        continue;
                    }
                    var f = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetDecimal() : 1m;
                    factors[code] = f <= 0 ? 1m : f;
                }
            }
        }

        _relatedUomsByBase[baseCode] = list;
        _uomFactorsToBaseByBase[baseCode] = factors;
        return list;
    }

    /// <summary>
    /// Fills the editor from the saved BOM for one product. The flag stays raised throughout so
    /// line and picker handlers stay quiet, and finally lowers it even on an early return.
    /// </summary>
    private async Task LoadBomDetailAsync(int finishedProductId)
    {
        _loadingDetail = true;
        FormBusy.Enter(this, "Loading…");
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var r = await _api.GetAsync("/inventory/bom", CancellationToken.None, new Dictionary<string, string>
            {
                ["finishedProductId"] = finishedProductId.ToString()
            }).ConfigureAwait(true);
            if (!r.Success || r.Data is not { } d)
            {
                MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string? savedOutUom = null;
            if (d.TryGetProperty("header", out var h) && h.ValueKind == JsonValueKind.Object)
            {
                // GetRawText with quotes trimmed accepts the value written either as a JSON number
                // or as a string.
                var outQty = h.TryGetProperty("OutputQty", out var oq) ? oq.GetRawText().Trim('"') : "1";
                // Parsed with the invariant culture and shown in the current culture, so
                // SaveAsync's current-culture parse reads it back. Example: 1.5 shows as 1,5 where
                // the comma is the decimal separator.
                _txtOutQty.Text = decimal.TryParse(outQty, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var oqd)
                    ? oqd.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    : outQty;
                var oUom = h.TryGetProperty("OutputUom", out var ou) && ou.ValueKind == JsonValueKind.String
                    ? ou.GetString() ?? "PCS"
                    : "PCS";
                UomListHelper.SelectCodeInCombo(_cmbOutUom, oUom);
                savedOutUom = oUom;
                _txtNotes.Text = h.TryGetProperty("Notes", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
            }
            else
            {
                _txtOutQty.Text = "1";
                _txtNotes.Clear();
            }

            // The picker is rebuilt blank, then the loaded product is selected under suppression
            // so the handler does not fire.
            LoadFinishedProductPicker(selectNone: true);
            _suppressFp = true;
            for (var i = 0; i < _fpCombo.Items.Count; i++)
            {
                if (_fpCombo.Items[i] is FinishedProductListHelper.Entry e && e.FinishedProductId == finishedProductId)
                {
                    _fpCombo.SelectedIndex = i;
                    break;
                }
            }

            _suppressFp = false;
            // ApplyFpSelection sets the output unit to the product's default unit, so the
            // OutputUom read from the header is selected again afterwards.
            ApplyFpSelection();
            if (savedOutUom is not null)
            {
                UomListHelper.SelectCodeInCombo(_cmbOutUom, savedOutUom);
            }
            // Existing lines are removed only after the header fields are set.
            ClearLines();

            if (d.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
            {
                var any = false;
                foreach (var ln in lines.EnumerateArray())
                {
                    // A missing or non-integer RawMaterialId becomes 0, which leaves the line's
                    // material combo empty.
                    var rmId = ln.TryGetProperty("RawMaterialId", out var ridEl) && ridEl.TryGetInt32(out var ri) ? ri : 0;
                    var qtyRaw = ln.TryGetProperty("Quantity", out var qEl) ? qEl.GetRawText().Trim('"') : "0";
                    var qty = decimal.TryParse(qtyRaw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var qd)
                        ? qd.ToString(System.Globalization.CultureInfo.CurrentCulture)
                        : qtyRaw;
                    var uom = ln.TryGetProperty("Uom", out var uEl) && uEl.ValueKind == JsonValueKind.String ? uEl.GetString() ?? "" : "";
                    var rm = rmId > 0 ? _rmList.FirstOrDefault(x => x.RawMaterialId == rmId) : null;
                    // The saved unit becomes the line's base and only entry; because loading is
                    // flagged, no refresh runs here.
                    AddBomLine(rm, qty, uom);
                    any = true;
                }
                // An empty lines array still leaves one blank line to edit.
                if (!any)
                {
                    AddBomLine(null, "", "");
                }
            }
            else
            {
                AddBomLine(null, "", "");
            }

            // Only lines whose unit combo ended without a selection fetch the related unit list;
            // the others keep their single saved unit.
            foreach (var rowEd in _lineEditors)
            {
                if (string.IsNullOrEmpty(rowEd.UomCode))
                {
                    await RefreshLineUomAsync(rowEd).ConfigureAwait(true);
                }
            }
        }
        finally
        {
            _loadingDetail = false;
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Requests the current page, size and optional search. The grid is rebound only when items are
    /// present, and the page is clamped to [1, totalPages]. Example: page 5 with totalPages 3 gives
    /// 3, and totalPages 0 gives 1.
    /// </summary>
    private async Task ReloadListAsync()
    {
        FormBusy.Enter(this, "Loading…");
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var ps = _pager.PageSize;
            var q = new Dictionary<string, string>
            {
                ["page"] = _listPage.ToString(),
                ["pageSize"] = ps.ToString()
            };
            var s = _txtSearch.Text.Trim();
            if (s.Length > 0)
            {
                q["search"] = s;
            }

            var r = await _api.GetAsync("/inventory/bom-headers", CancellationToken.None, q).ConfigureAwait(true);
            if (!r.Success || r.Data is not { } data)
            {
                MessageBox.Show(this, r.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (data.TryGetProperty("items", out var items))
            {
                _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
            }
            var page = data.TryGetProperty("page", out var p) ? p.GetInt32() : _listPage;
            var total = data.TryGetProperty("totalPages", out var t) ? t.GetInt32() : 1;
            var count = data.TryGetProperty("totalCount", out var tc) ? tc.GetInt32() : 0;
            _listPage = Math.Max(1, Math.Min(total, page));
            _pager.SetPageInfo(_listPage, total, count);
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Validates the product and output quantity, then builds lines in editor order. Fully blank
    /// rows are skipped; any partly filled row must resolve to a material with a positive quantity,
    /// otherwise save stops at that 1-based row number. Numbers are sent as invariant strings.
    /// </summary>
    private async Task SaveAsync()
    {
        EnsureFinishedProductSelectedFromText();
        var fp = ResolveFinishedProductFromText();
        if (fp is null)
        {
            MessageBox.Show(this, "Select a finished product (item code).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!decimal.TryParse(_txtOutQty.Text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var outQty) || outQty <= 0)
        {
            MessageBox.Show(this, "Enter a valid output quantity.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var lines = new JsonArray();
        for (var i = 0; i < _lineEditors.Count; i++)
        {
            var rowEd = _lineEditors[i];
            var lineNo = i + 1;
            // Presence is judged on raw text, so typed but unresolved material text still counts
            // as a filled row and is then rejected.
            var hasRm = !string.IsNullOrWhiteSpace(rowEd.RmCombo.Text);
            var hasQty = !string.IsNullOrWhiteSpace(rowEd.Qty.Text);
            var hasUom = !string.IsNullOrWhiteSpace(rowEd.UomCode);
            if (!hasRm && !hasQty && !hasUom)
            {
                continue;
            }

            var hadRmSelection = rowEd.RmCombo.SelectedItem is RawMaterialListHelper.Entry;
            var rm = rowEd.ResolveRawMaterial();
            // A material resolved from typed text refreshes its unit list first, so BaseUom and
            // the factors reflect the hint before conversion.
            if (rm is not null && !hadRmSelection)
            {
                await RefreshLineUomAsync(rowEd).ConfigureAwait(true);
            }
            if (rm is null)
            {
                MessageBox.Show(this, $"Row {lineNo}: select a valid raw material.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!decimal.TryParse(rowEd.Qty.Text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var q) || q <= 0)
            {
                MessageBox.Show(this, $"Row {lineNo}: quantity must be greater than zero.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var lineUom = string.IsNullOrWhiteSpace(rowEd.UomCode) ? rm.DefaultUom : rowEd.UomCode.Trim();
            var baseUom = string.IsNullOrWhiteSpace(rowEd.BaseUom) ? rm.DefaultUom : rowEd.BaseUom;

            // Always save in the raw material base UOM.
            var convertedQty = q;
            // Example: 500 ML with base LTR and factors {LTR: 1, ML: 1000} converts as 500 × 1 ÷
            // 1000 and is saved as 0.5 LTR.
            var factorMap = GetFactorMapForBase(baseUom);
            // Fails when either unit is missing from the factor map or blank, for example a line
            // unit with no cached factor for this base.
            if (!TryConvertBetweenRelatedUoms(q, lineUom, baseUom, factorMap, out convertedQty))
            {
                MessageBox.Show(this, $"Invalid UOM mapping for raw material '{rm.MaterialName}'.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            lines.Add(new JsonObject
            {
                ["rawMaterialId"] = rm.RawMaterialId,
                ["quantity"] = convertedQty.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["uom"] = baseUom
            });
        }
        // Reached when every row was blank.
        if (lines.Count == 0)
        {
            MessageBox.Show(this, "Add at least one raw material line with quantity.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var body = new JsonObject
        {
            ["finishedProductId"] = fp.FinishedProductId,
            ["outputQty"] = outQty.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["outputUom"] = _cmbOutUom.SelectedItem?.ToString() ?? "PCS",
            ["notes"] = _txtNotes.Text.Trim(),
            ["lines"] = lines
        };

        FormBusy.Enter(this, "Saving…");
        try
        {
            _api.SetBearerToken(SessionContext.BearerToken);
            var r = await _api.PostJsonAsync("/inventory/bom", body).ConfigureAwait(true);
            MessageBox.Show(this, r.Message, r.Success ? "OK" : "Error", MessageBoxButtons.OK, r.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            // On success the list reloads and the editor resets; on failure the edits stay for
            // correction.
            if (r.Success)
            {
                await ReloadListAsync().ConfigureAwait(true);
                ClearForNew();
            }
        }
        finally
        {
            FormBusy.Exit(this);
        }
    }

    /// <summary>
    /// Deletes through the current grid row's bound DataRowView, asking the user to pick a row when
    /// there is none.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
        {
            MessageBox.Show(this, "Select a BOM row in the list.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        await DeleteFromRowAsync(drv.Row).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns the cached map itself, or a one-entry map {base: 1}, so without cached factors only
    /// same-unit conversions succeed. A null base is treated as PCS.
    /// </summary>
    private Dictionary<string, decimal> GetFactorMapForBase(string? baseUom)
    {
        var key = (baseUom ?? "PCS").Trim().ToUpperInvariant();
        if (_uomFactorsToBaseByBase.TryGetValue(key, out var map))
        {
            return map;
        }

        return new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
        {
            [key] = 1m
        };
    }

    /// <summary>
    /// converted starts as qty, so callers see the input value on failure. Blank codes fail, and
    /// identical codes succeed unchanged even without factors; other pairs need both factors
    /// present and positive.
    /// </summary>
    private static bool TryConvertBetweenRelatedUoms(
        decimal qty,
        string fromUom,
        string toUom,
        IReadOnlyDictionary<string, decimal> factorToBase,
        out decimal converted)
    {
        converted = qty;
        var from = (fromUom ?? "").Trim().ToUpperInvariant();
        var to = (toUom ?? "").Trim().ToUpperInvariant();
        if (from.Length == 0 || to.Length == 0)
        {
            return false;
        }

        if (from == to)
        {
            return true;
        }

        if (factorToBase.TryGetValue(from, out var fromF) && factorToBase.TryGetValue(to, out var toF) && fromF > 0 && toF > 0)
        {
            converted = qty * toF / fromF;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shows a fixed help text describing the screen's workflow and how BOM quantities scale with
    /// the output quantity.
    /// </summary>
    private void ShowBomHelp()
    {
        Dialogs.ScreenHelpDialog.Show(this, "Production Mapping — help",
"""
Production Mapping (BOM) links a finished product to the raw materials consumed to make it.

1. Search or pick a finished product in the list (left), or click Add for a new BOM.
2. Set output quantity and UoM (e.g. 1 PCS = one unit of finished product).
3. Add raw material lines: choose each RM, enter qty per output, and UoM (e.g. 0.01 LTR Coconut Oil per 1 PCS soap).
4. Click Save (Ctrl+S). This BOM is used by Raw Material Stock Issue and Production Entry.
5. Use UOM Mapping master so related units (LTR / ML, KG / GM) convert correctly in stock and issue screens.
6. On each raw material line, click UOMs (after +) to view that line quantity in equivalent units (LTR, ML, GM, etc.).
7. Edit: select a row in the list and change lines; Delete removes the whole BOM.

Tip: BOM qty is per one output batch (Output qty). If you issue RM for 10 PCS, required RM = BOM line qty × (10 ÷ output qty).
"""
        );
    }
}
