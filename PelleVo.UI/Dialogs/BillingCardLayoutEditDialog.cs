/*
 * A modal editor for one billing card layout. It either fetches an existing layout by id or starts
 * from a default body, shows it on the canvas control, and lets the user change card settings and
 * the selected element's properties through a keyed property grid. Data runs two ways. Canvas
 * events call SyncCardFieldsFromCanvas and LoadPropsFromSelection, which fill the editors while
 * _suppressProps is set. Editor change events call ApplyPropsToSelection, which records one undo
 * step and writes the values into the selected element's JsonObject. SaveAsync serializes the
 * canvas body with the name, device and active flag, and posts it to the API.
 */
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>
/// Instances are made only through ShowAdd and ShowEdit, which own and dispose them. A null or
/// non-positive id means a new layout and a positive id means editing that layout.
/// </summary>
public sealed class BillingCardLayoutEditDialog : Form
{
    /// <summary>
    /// One client serves both loading and saving; the bearer token is taken from SessionContext
    /// again right before each request.
    /// </summary>
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// Null, zero or negative selects create mode, and a positive value selects edit mode. The
    /// title, LoadAsync and SaveAsync each branch on this the same way.
    /// </summary>
    private readonly long? _id;
    /// <summary>
    /// Null until BuildPropsPanel runs, which is why SetPropVisible and ApplyTypeEnablement test it
    /// before use.
    /// </summary>
    private TableLayoutPanel? _propsTable;
    /// <summary>
    /// Re-entrancy guard. While true, ApplyPropsToSelection, the canvas DocumentChanged handler and
    /// the button-size handler return at once, so filling editors from the model neither writes
    /// values back nor records undo steps.
    /// </summary>
    private bool _suppressProps;
    /// <summary>
    /// Created in BuildLayout; its Enabled state mirrors _canvas.CanUndo through UpdateUndoButton.
    /// </summary>
    private Button? _btnUndo;

    private readonly TextBox _txtName = new();
    private readonly CheckBox _chkActive = new() { Text = "Active", Checked = true, AutoSize = true };
    private readonly ComboBox _cmbDeviceTarget = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 120
    };
    private readonly BillingCardLayoutCanvasControl _canvas = new() { Dock = DockStyle.Fill };
    private readonly Panel _propsHost = new() { Dock = DockStyle.Fill, AutoScroll = true };

    /// <summary>
    /// Property-grid editors for the selected element start here; BuildPropsPanel places each under
    /// a row key and WireEvents routes its change event to ApplyPropsToSelection. This box uses
    /// DropDown style, so typed text is accepted as well as the "key — label" entries.
    /// </summary>
    private readonly ComboBox _cmbFieldKey = new() { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill };
    private readonly TextBox _txtFixedPrefix = new() { Dock = DockStyle.Fill };
    private readonly TextBox _txtText = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _cmbFontName = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// Range 6 to 32 with one decimal place, so the arrows step by 0.5.
    /// </summary>
    private readonly NumericUpDown _numFontSize = Num(6, 32, 12);
    private readonly CheckBox _chkBold = new() { Text = "Bold", AutoSize = true };
    private readonly CheckBox _chkItalic = new() { Text = "Italic", AutoSize = true };
    private readonly TextBox _txtColor = new() { Dock = DockStyle.Fill };
    /// <summary>Minus (−) qty button fill.</summary>
    private readonly TextBox _txtMinusBtnColor = new() { Dock = DockStyle.Fill, Text = "#1565C0" };
    /// <summary>Plus (+) qty button fill.</summary>
    private readonly TextBox _txtPlusBtnColor = new() { Dock = DockStyle.Fill, Text = "#1565C0" };
    private readonly TextBox _txtBorderColor = new() { Dock = DockStyle.Fill };
    private readonly NumericUpDown _numBorderWidth = Num(0, 4, 1);
    private readonly NumericUpDown _numBorderRadius = Num(0, 24, 8);
    private readonly NumericUpDown _numIconSize = Num(10, 32, 18);
    /// <summary>
    /// Not part of the generic WireEvents list; its own handler copies its value into the minus and
    /// plus size boxes, which share its 16 to 48 range so the copy can never fall out of range.
    /// </summary>
    private readonly NumericUpDown _numBtnSize = Num(16, 48, 28);
    private readonly NumericUpDown _numMinusBtnSize = Num(16, 48, 28);
    private readonly NumericUpDown _numPlusBtnSize = Num(16, 48, 28);
    private readonly NumericUpDown _numLineThickness = Num(1, 12, 2);
    private readonly ComboBox _cmbAlign = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    /// <summary>
    /// Passing 0 decimals makes this an integer box stepping by 1, matching the int written to
    /// maxLines.
    /// </summary>
    private readonly NumericUpDown _numMaxLines = Num(1, 4, 2, 0);
    private readonly NumericUpDown _numImgRadius = Num(0, 24, 8);
    private readonly NumericUpDown _numImgPadding = Num(0, 24, 0);
    private readonly ComboBox _cmbImgFit = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly TextBox _txtImgBackground = new() { Dock = DockStyle.Fill, Text = "#FFFFFF" };
    /// <summary>
    /// X, Y, W and H are percentages of the card. Width and height have a minimum of 2, so an
    /// element can never be set to zero size from here.
    /// </summary>
    private readonly NumericUpDown _numX = Num(0, 100, 0);
    private readonly NumericUpDown _numY = Num(0, 100, 0);
    private readonly NumericUpDown _numW = Num(2, 100, 100);
    private readonly NumericUpDown _numH = Num(2, 100, 10);
    /// <summary>
    /// Card-level settings shown in the header row. SyncCardFieldsFromCanvas fills them, and any
    /// edit writes all of them back to the canvas.
    /// </summary>
    private readonly NumericUpDown _numCardHeight = Num(48, 320, 168);
    private readonly NumericUpDown _numCardWidth = Num(80, 400, 180);
    private readonly NumericUpDown _numCardPadding = Num(0, 24, 8);
    private readonly NumericUpDown _numCardRadius = Num(0, 32, 12);
    /// <summary>
    /// Card background and border as hex text; both are trimmed before being assigned to the
    /// canvas.
    /// </summary>
    private readonly TextBox _txtBackground = new() { Text = "#FFFFFF" };
    private readonly TextBox _txtCardBorder = new() { Text = "#E0E4EA" };

    /// <summary>
    /// Sits in row 0 of the property table spanning both columns; ApplyTypeEnablement replaces its
    /// text for each element type.
    /// </summary>
    private readonly Label _lblPropsHint = new()
    {
        AutoSize = true,
        MaximumSize = new Size(520, 0),
        ForeColor = Color.DimGray,
        Margin = new Padding(0, 0, 0, 10),
        Text = "Select an element on the canvas."
    };

    /// <summary>
    /// Maps a row key to its editor, and key + ":label" to that row's label, so rows can be hidden
    /// or relabelled by key.
    /// </summary>
    private readonly Dictionary<string, Control> _propRows = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a row key to its table row index, so SetPropVisible can collapse that row's height.
    /// </summary>
    private readonly Dictionary<string, int> _propRowIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a row key to the height that row gets back when shown again: 44 by default, 52 for the
    /// font style row.
    /// </summary>
    private readonly Dictionary<string, float> _propRowHeight = new(StringComparer.Ordinal);
    /// <summary>
    /// Collects each swatch button made by MakeColorSwatchButton, from both the header row and the
    /// property grid.
    /// </summary>
    private readonly List<Button> _colorSwatches = new();

    /// <summary>
    /// Returns true only when the dialog ends with OK, which SaveAsync sets after a successful
    /// save. Cancel, the close box or a failed save all give false.
    /// </summary>
    public static bool ShowAdd(IWin32Window owner, DorreViaApiClient api)
    {
        using var dlg = new BillingCardLayoutEditDialog(api, null);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>
    /// Same as ShowAdd, but with a layout id; the layout itself is fetched by LoadAsync once the
    /// form is shown.
    /// </summary>
    public static bool ShowEdit(IWin32Window owner, DorreViaApiClient api, long id)
    {
        using var dlg = new BillingCardLayoutEditDialog(api, id);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>
    /// Combo lists are filled before BuildLayout. Events are wired after the layout so every editor
    /// exists. The theme is applied last so it reaches every control built here.
    /// </summary>
    private BillingCardLayoutEditDialog(DorreViaApiClient api, long? id)
    {
        _api = api;
        _id = id;
        // A positive id gives the edit title; null, zero or a negative id gives the add title.
        Text = id is { } x && x > 0 ? "Edit billing card layout" : "Add billing card layout";
        Width = 1360;
        Height = 860;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(1100, 720);
        // Lets the form see Ctrl+Z and Delete before the focused child control does.
        KeyPreview = true;

        foreach (var f in BillingCardLayoutUiHelper.Fonts)
        {
            _cmbFontName.Items.Add(f);
        }

        // With DropDownList style, selecting an item only works if Fonts contains it; otherwise no
        // font is selected until SelectFont runs.
        _cmbFontName.SelectedItem = "Arial";
        foreach (var a in BillingCardLayoutUiHelper.Aligns)
        {
            _cmbAlign.Items.Add(a);
        }

        _cmbAlign.SelectedItem = "left";
        foreach (var fit in BillingCardLayoutUiHelper.ImageFitOptions)
        {
            _cmbImgFit.Items.Add(fit.Label);
        }

        // Index 0 requires at least one image fit option; with an empty list, this assignment
        // would throw.
        _cmbImgFit.SelectedIndex = 0;
        // The empty first entry stands for "no field key"; SelectFieldKey picks index 0 whenever
        // the stored key is blank.
        _cmbFieldKey.Items.Add("");
        foreach (var (key, label) in BillingCardLayoutUiHelper.ProductFieldKeys)
        {
            // Entries read "key — label", and SelectFieldKey matches stored keys against the "key
            // —" prefix of these strings.
            _cmbFieldKey.Items.Add($"{key} — {label}");
        }

        BuildLayout();
        WireEvents();
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        // Loading starts only once the form is visible. ConfigureAwait(true) keeps the
        // continuation on the UI thread, so control updates and Focus run there.
        Shown += async (_, _) =>
        {
            await LoadAsync().ConfigureAwait(true);
            _canvas.Focus();
        };
        // Ctrl+Z is taken by the form whatever has focus, so the canvas undo stack stands in for
        // the text boxes' own undo. The key press is suppressed even when there was nothing to
        // undo.
        KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Z)
            {
                if (DoUndo())
                {
                    e.Handled = true;
                }

                e.SuppressKeyPress = true;
                return;
            }
            // Delete removes an element only while the canvas has focus; in a text box it keeps
            // its normal editing meaning.
            if (e.KeyCode == Keys.Delete && !_canvas.Focused)
            {
                return;
            }

            if (e.KeyCode == Keys.Delete)
            {
                _canvas.DeleteSelected();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Builds a two-row header with template details and card settings, a three-column body (tools
    /// 15%, canvas 20%, properties 65%) and the standard footer. BuildPropsPanel is called from
    /// here, so it runs before WireEvents.
    /// </summary>
    private void BuildLayout()
    {
        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 92,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(12, 8, 12, 8)
        };
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));

        var topRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0)
        };
        _txtName.Width = 340;
        _txtName.Height = 28;
        _txtName.Dock = DockStyle.None;
        _chkActive.Margin = new Padding(16, 4, 0, 0);
        // The device list is fixed to these two strings. LoadAsync looks them up with
        // FindStringExact, and SaveAsync sends the selected string.
        _cmbDeviceTarget.Items.AddRange(new object[] { "Mobile", "Tablet" });
        _cmbDeviceTarget.SelectedIndex = 0;
        _cmbDeviceTarget.Margin = new Padding(16, 2, 0, 0);
        topRow.Controls.Add(TopLabel("Template name"));
        topRow.Controls.Add(_txtName);
        topRow.Controls.Add(TopLabel("Device", leftPad: 16));
        topRow.Controls.Add(_cmbDeviceTarget);
        topRow.Controls.Add(_chkActive);
        outer.Controls.Add(topRow, 0, 0);

        var cardRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0)
        };
        // Num gives every box width 120; the header boxes are narrowed to 72 and undocked so they
        // sit inline in the flow row.
        foreach (var n in new[] { _numCardHeight, _numCardWidth, _numCardPadding, _numCardRadius })
        {
            n.Width = 72;
            n.Height = 28;
            n.Dock = DockStyle.None;
        }

        _txtBackground.Width = 90;
        _txtBackground.Height = 28;
        _txtBackground.Dock = DockStyle.None;
        _txtCardBorder.Width = 90;
        _txtCardBorder.Height = 28;
        _txtCardBorder.Dock = DockStyle.None;

        cardRow.Controls.Add(TopLabel("Card height"));
        cardRow.Controls.Add(_numCardHeight);
        cardRow.Controls.Add(TopLabel("Card width", 12));
        cardRow.Controls.Add(_numCardWidth);
        cardRow.Controls.Add(TopLabel("Padding", 12));
        cardRow.Controls.Add(_numCardPadding);
        cardRow.Controls.Add(TopLabel("Radius", 12));
        cardRow.Controls.Add(_numCardRadius);
        cardRow.Controls.Add(TopLabel("Background", 16));
        cardRow.Controls.Add(_txtBackground);
        // The swatch button beside the text box opens the color picker, and it repaints as the hex
        // text is typed.
        cardRow.Controls.Add(MakeColorSwatchButton(_txtBackground));
        cardRow.Controls.Add(TopLabel("Border", 12));
        cardRow.Controls.Add(_txtCardBorder);
        cardRow.Controls.Add(MakeColorSwatchButton(_txtCardBorder));
        outer.Controls.Add(cardRow, 0, 1);

        var toolPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 8, 6, 8),
            BackColor = Color.FromArgb(245, 247, 250)
        };
        var toolScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var toolFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(0)
        };
        toolFlow.Controls.Add(new Label
        {
            Text = "Add element",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 8)
        });
        // Stretches every tool button to the scroll area's width, minus the scrollbar and 4 px,
        // with a floor of 96. For example, a client width of 180 with a 17 px scrollbar gives 159,
        // while a width of 100 gives 79, which is raised to 96. Labels keep their own width.
        void UpdateToolButtonWidths()
        {
            var w = Math.Max(96, toolScroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            foreach (Control c in toolFlow.Controls)
            {
                if (c is Button)
                {
                    c.Width = w;
                }
            }
        }

        // When an action is given, a click simply runs it. Otherwise a click adds an element of
        // the type typeOrAction, and a drag hands that type string to DoDragDrop. Focus returns to
        // the canvas either way, so keyboard shortcuts keep working.
        void AddToolButton(string text, string typeOrAction, Action? action = null)
        {
            var b = new Button
            {
                Text = text,
                Height = 36,
                Width = 120,
                Margin = new Padding(0, 0, 0, 8),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 4, 0),
                Tag = "PlainToolButton",
                AutoSize = false,
                UseVisualStyleBackColor = false,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(225, 232, 242),
                ForeColor = Color.FromArgb(22, 42, 68)
            };
            if (action != null)
            {
                b.Click += (_, _) =>
                {
                    action();
                    _canvas.Focus();
                };
            }
            else
            {
                // Press location kept per button by the closures; null means no left-button press
                // is in progress.
                Point? down = null;
                b.Click += (_, _) =>
                {
                    _canvas.AddElement(typeOrAction);
                    _canvas.Focus();
                };
                b.MouseDown += (_, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        down = e.Location;
                    }
                };
                b.MouseMove += (_, e) =>
                {
                    if (down == null || e.Button != MouseButtons.Left)
                    {
                        return;
                    }

                    // Movement under 6 px on both axes still counts as a click. A move of (3, 4)
                    // starts nothing, while (7, 0) starts the drag.
                    if (Math.Abs(e.X - down.Value.X) < 6 && Math.Abs(e.Y - down.Value.Y) < 6)
                    {
                        return;
                    }

                    // Cleared before DoDragDrop so each press starts at most one drag; DoDragDrop
                    // blocks until the drop ends.
                    down = null;
                    b.DoDragDrop(typeOrAction, DragDropEffects.Copy);
                };
                b.MouseUp += (_, _) => down = null;
            }

            toolFlow.Controls.Add(b);
        }

        foreach (var t in BillingCardLayoutUiHelper.ElementTypes)
        {
            AddToolButton(BillingCardLayoutUiHelper.ElementLabel(t), t);
        }

        // Empty 12 px label that spaces the element buttons from the command buttons below.
        toolFlow.Controls.Add(new Label { Height = 12, Width = 1 });

        // Styled like the other tool buttons but added directly, because its click calls DoUndo.
        // It starts disabled until the canvas reports that an undo is possible.
        _btnUndo = new Button
        {
            Text = "Undo (Ctrl+Z)",
            Height = 36,
            Width = 120,
            Margin = new Padding(0, 0, 0, 8),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 4, 0),
            Enabled = false,
            Tag = "PlainToolButton",
            AutoSize = false,
            UseVisualStyleBackColor = false,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(225, 232, 242),
            ForeColor = Color.FromArgb(22, 42, 68)
        };
        _btnUndo.Click += (_, _) => DoUndo();
        toolFlow.Controls.Add(_btnUndo);

        AddToolButton("Delete selected", "delete", () => _canvas.DeleteSelected());
        AddToolButton("Bring forward", "fwd", () => _canvas.BringForward());
        AddToolButton("Send back", "back", () => _canvas.SendBack());
        // Replaces the whole canvas body with the default. The header fields and property grid are
        // then read again from the canvas, because the body they showed is gone.
        AddToolButton("Load default layout", "default", () =>
        {
            _canvas.LoadBody(BillingCardLayoutUiHelper.DefaultBody());
            SyncCardFieldsFromCanvas();
            LoadPropsFromSelection();
        });
        // After the canvas resizes the card, the new card size is copied back into the header
        // boxes.
        AddToolButton("Shrink card to content", "fit", () =>
        {
            _canvas.FitCardToElements();
            SyncCardFieldsFromCanvas();
            LoadPropsFromSelection();
        });

        toolScroll.Controls.Add(toolFlow);
        toolPanel.Controls.Add(toolScroll);
        // Button widths are recomputed when the scroll area resizes, when the flow's size changes,
        // and once on Shown, when the client size has been laid out.
        toolScroll.Resize += (_, _) => UpdateToolButtonWidths();
        toolFlow.SizeChanged += (_, _) => UpdateToolButtonWidths();
        Shown += (_, _) => UpdateToolButtonWidths();

        // Must run before _propsHost is added below, and it calls ApplyTypeEnablement, which reads
        // _canvas.SelectedElement.
        BuildPropsPanel();

        var propsPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 14, 8), BackColor = Color.FromArgb(250, 251, 253) };
        var propsTitle = new Label
        {
            Text = "Selected element properties",
            Dock = DockStyle.Top,
            Height = 32,
            Font = new Font(Font, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(2, 0, 0, 4)
        };
        // Docking is laid out from the back of the z-order. Adding the Fill host before the Top
        // title lets the title dock first, and the host then fills the space below it; the canvas
        // box below follows the same order.
        propsPanel.Controls.Add(_propsHost);
        propsPanel.Controls.Add(propsTitle);

        var canvasBox = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6), BackColor = Color.FromArgb(236, 239, 244) };
        var canvasHint = new Label
        {
            Dock = DockStyle.Top,
            Height = 36,
            Text = "Canvas (20%): drag elements · orange handles resize the white card · arrows / Tab · Ctrl+Z",
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.DimGray
        };
        canvasBox.Controls.Add(_canvas);
        canvasBox.Controls.Add(canvasHint);

        var split = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(8, 0, 8, 0),
            BackColor = Color.WhiteSmoke
        };
        // Fixed percentage split of the body: tools 15, canvas 20, properties 65.
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        split.Controls.Add(toolPanel, 0, 0);
        split.Controls.Add(canvasBox, 1, 0);
        split.Controls.Add(propsPanel, 2, 0);

        // DialogResult.None keeps the form open on click; SaveAsync sets OK and closes only after
        // the API accepts the save.
        var btnSave = new Button { Text = "Save", DialogResult = DialogResult.None };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        // Sets Cancel explicitly and closes, so ShowAdd and ShowEdit return false.
        btnCancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        btnSave.Click += async (_, _) => await SaveAsync().ConfigureAwait(true);

        var footer = DialogChromeHelper.BuildStandardFooter(btnSave, btnCancel);
        Controls.Add(footer);

        // Docking is laid out by z-order, from the back. The add order and BringToFront keep the
        // footer and header bars from being covered by the split that fills the rest.
        Controls.Add(split);
        Controls.Add(outer);
        // Makes Escape act as the Cancel button.
        CancelButton = btnCancel;
        split.BringToFront();
    }

    /// <summary>
    /// The top margin of 6 drops each label's text level with the 28 px inputs beside it in the
    /// header rows.
    /// </summary>
    private static Label TopLabel(string text, int leftPad = 0, int rightPad = 8)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(leftPad, 6, rightPad, 0)
        };
    }

    /// <summary>
    /// Rebuilds the two-column property table: the hint sits in row 0, and each Row call appends
    /// one keyed row with a fixed height. The three lookup dictionaries are cleared first so they
    /// only hold rows from this build.
    /// </summary>
    private void BuildPropsPanel()
    {
        _propsHost.Padding = new Padding(4, 4, 16, 32);
        _propsHost.AutoScroll = true;
        _propRows.Clear();
        _propRowIndex.Clear();
        _propRowHeight.Clear();

        _propsTable = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 0, 12, 40)
        };
        _propsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        _propsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _lblPropsHint.Margin = new Padding(0, 0, 0, 12);
        _propsTable.Controls.Add(_lblPropsHint, 0, 0);
        _propsTable.SetColumnSpan(_lblPropsHint, 2);
        _propsTable.RowCount = 1;
        _propsTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // RowCount++ hands out the next row index. After the hint row, RowCount is 1, so "xywh"
        // gets row 1 and RowCount becomes 2. The key must match the strings used in
        // ApplyTypeEnablement.
        void Row(string key, string label, Control c, int rowH = 44)
        {
            var r = _propsTable.RowCount++;
            _propsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, rowH));
            var l = new Label
            {
                Text = label,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 6, 10, 6),
                Tag = key
            };
            c.Margin = new Padding(0, 6, 8, 10);
            // Numeric boxes stay left-aligned at 120 px. Panels (color rows and the style flow)
            // keep their own docking, and every other editor fills its cell.
            if (c is NumericUpDown n)
            {
                n.Dock = DockStyle.Left;
                n.Width = 120;
                n.Height = 28;
            }
            else if (c is not Panel)
            {
                c.Dock = DockStyle.Fill;
                c.Height = 28;
            }

            _propsTable.Controls.Add(l, 0, r);
            _propsTable.Controls.Add(c, 1, r);
            _propRows[key] = c;
            _propRows[key + ":label"] = l;
            _propRowIndex[key] = r;
            _propRowHeight[key] = rowH;
        }

        // The "xywh" key names only the X row; Y, W and H have their own keys and are shown or
        // hidden together with it.
        Row("xywh", "Position X %", _numX);
        Row("y", "Position Y %", _numY);
        Row("w", "Element width %", _numW);
        Row("h", "Element height %", _numH);
        Row("fieldKey", "Product field key", _cmbFieldKey);
        Row("fixedPrefix", "Text prefix", _txtFixedPrefix);
        Row("text", "Fixed text", _txtText);
        Row("font", "Font family", _cmbFontName);
        Row("fontSize", "Font / number size", _numFontSize);
        Row("align", "Text align", _cmbAlign);
        Row("maxLines", "Max text lines", _numMaxLines);
        // The row registers the wrapping panel, so hiding the row hides the text box and its
        // swatch together.
        Row("color", "Text / qty color", ColorFieldRow(_txtColor));
        Row("minusColor", "Minus (−) color", ColorFieldRow(_txtMinusBtnColor));
        Row("plusColor", "Plus (+) color", ColorFieldRow(_txtPlusBtnColor));
        Row("borderColor", "Qty box border color", ColorFieldRow(_txtBorderColor));
        Row("borderWidth", "Qty box border width", _numBorderWidth);
        Row("borderRadius", "Qty box corner radius", _numBorderRadius);
        Row("iconSize", "− / + icon size", _numIconSize);
        Row("btnSize", "Both buttons size", _numBtnSize);
        Row("minusSize", "Minus (−) button size", _numMinusBtnSize);
        Row("plusSize", "Plus (+) button size", _numPlusBtnSize);
        Row("lineThick", "Line thickness", _numLineThickness);
        var stylePanel = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 6, 0, 10),
            WrapContents = false
        };
        _chkBold.Margin = new Padding(0, 4, 20, 4);
        _chkItalic.Margin = new Padding(0, 4, 8, 4);
        stylePanel.Controls.Add(_chkBold);
        stylePanel.Controls.Add(_chkItalic);
        // A taller 52 px row gives the two checkboxes room for their padding.
        Row("style", "Font style (Bold / Italic)", stylePanel, 52);

        Row("imgFit", "Image fit", _cmbImgFit);
        Row("imgPadding", "Image inner padding", _numImgPadding);
        Row("imgBg", "Image background", ColorFieldRow(_txtImgBackground));
        Row("imgRadius", "Image corner radius", _numImgRadius);

        _propsHost.Controls.Add(_propsTable);
        // With no type, every row is hidden and only the hint stays, until an element is selected.
        ApplyTypeEnablement(null);
    }

    /// <summary>
    /// The text box fills a stretching column, and the swatch sits in a fixed 40 px column to its
    /// right.
    /// </summary>
    private Panel ColorFieldRow(TextBox txt)
    {
        txt.Dock = DockStyle.Fill;
        txt.Height = 28;
        var btn = MakeColorSwatchButton(txt);
        var tbl = new TableLayoutPanel
        {
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 4, 4, 8),
            Height = 32
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
        tbl.Controls.Add(txt, 0, 0);
        tbl.Controls.Add(btn, 1, 0);
        return tbl;
    }

    /// <summary>
    /// The swatch's Tag holds its text box. TextChanged repaints the swatch on every edit, and the
    /// first UpdateColorSwatch call paints the starting text.
    /// </summary>
    private Button MakeColorSwatchButton(TextBox txt)
    {
        var btn = new Button
        {
            Width = 34,
            Height = 28,
            Text = "",
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Margin = new Padding(4, 0, 0, 0),
            Tag = txt
        };
        btn.FlatAppearance.BorderColor = Color.Gray;
        btn.FlatAppearance.BorderSize = 1;
        btn.Click += (_, _) => PickColor(txt);
        txt.TextChanged += (_, _) => UpdateColorSwatch(txt, btn);
        UpdateColorSwatch(txt, btn);
        _colorSwatches.Add(btn);
        return btn;
    }

    /// <summary>
    /// The picker starts from the current color, or black if the text can't be parsed. On OK it
    /// writes "#RRGGBB" with the alpha dropped: R=21, G=101, B=192 gives "#1565C0". Writing under
    /// _suppressProps stops the text box's own handler, so the single ApplyPropsToSelection call
    /// after it records one undo step. Cancel changes nothing.
    /// </summary>
    private void PickColor(TextBox txt)
    {
        using var dlg = new ColorDialog
        {
            FullOpen = true
        };
        if (!string.IsNullOrWhiteSpace(txt.Text))
        {
            dlg.Color = ParseHexColor(txt.Text, Color.Black);
        }

        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _suppressProps = true;
        try
        {
            txt.Text = "#" + dlg.Color.R.ToString("X2") + dlg.Color.G.ToString("X2") + dlg.Color.B.ToString("X2");
        }
        finally
        {
            _suppressProps = false;
        }

        ApplyPropsToSelection();
    }

    /// <summary>
    /// Unparsable text shows a white swatch. Brightness below 0.55 switches the button's text to
    /// white. "#1565C0" has brightness (192 + 21) / 2 / 255 ≈ 0.42, so its text is white.
    /// </summary>
    private static void UpdateColorSwatch(TextBox txt, Button btn)
    {
        var c = ParseHexColor(txt.Text, Color.White);
        btn.BackColor = c;
        btn.ForeColor = c.GetBrightness() < 0.55f ? Color.White : Color.Black;
    }

    /// <summary>
    /// Null, empty or blank input returns the fallback. A missing "#" is added, so "1565C0" is read
    /// as "#1565C0". Any exception from ColorTranslator.FromHtml also returns the fallback rather
    /// than propagating.
    /// </summary>
    private static Color ParseHexColor(string? hex, Color fallback)
    {
        try
        {
            var s = (hex ?? "").Trim();
            if (s.Length == 0)
            {
                return fallback;
            }

            if (!s.StartsWith('#'))
            {
                s = "#" + s;
            }

            return System.Drawing.ColorTranslator.FromHtml(s);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Hides and disables the editor, hides its label, and sets the row's height to 0 so the table
    /// closes the gap. Showing the row restores the saved height, or 44 if none was saved.
    /// </summary>
    private void SetPropVisible(string key, bool visible)
    {
        if (_propRows.TryGetValue(key, out var c))
        {
            c.Visible = visible;
            c.Enabled = visible;
        }

        if (_propRows.TryGetValue(key + ":label", out var label))
        {
            label.Visible = visible;
        }

        // The index check keeps the RowStyles assignment in range even if the table was rebuilt.
        if (_propsTable != null && _propRowIndex.TryGetValue(key, out var idx) && idx >= 0 && idx < _propsTable.RowStyles.Count)
        {
            var full = _propRowHeight.TryGetValue(key, out var h) ? h : 44f;
            _propsTable.RowStyles[idx] = new RowStyle(SizeType.Absolute, visible ? full : 0);
        }
    }

    /// <summary>
    /// The type becomes blank when it is missing or when nothing is selected; otherwise it is
    /// canonicalized. Then the hint is set, rows are shown according to the type table below,
    /// shared labels are renamed, and the layout is refreshed.
    /// </summary>
    private void ApplyTypeEnablement(string? type)
    {
        type = string.IsNullOrEmpty(type) || _canvas.SelectedElement == null
            ? ""
            : BillingCardLayoutUiHelper.CanonicalType(type);
        var has = type.Length > 0;

        // A non-empty type that matches none of these cases gets the default hint. Only its
        // position and size rows stay visible, because every other row needs a specific type.
        _lblPropsHint.Text = type switch
        {
            "qtyRow" => "Qty (− / count / +): separate colors and sizes for minus, plus, and the quantity number.",
            "field" => "Product field: choose which product value to show.",
            "text" => "Fixed text label on the card.",
            "image" => "Product image: use Fill image area so the photo covers the whole upper slot (white background).",
            "lineH" => "Horizontal line — set color and thickness.",
            "lineV" => "Vertical line — set color and thickness.",
            _ => "Select an element. Orange handles on the card resize width/height with the mouse."
        };

        // Position / size apply to every element type.
        SetPropVisible("xywh", has);
        SetPropVisible("y", has);
        SetPropVisible("w", has);
        SetPropVisible("h", has);

        // Field and text elements share the prefix, align, max lines and style rows; only field
        // shows the key chooser and only text shows the fixed text box.
        SetPropVisible("fieldKey", type == "field");
        SetPropVisible("fixedPrefix", type == "field" || type == "text");
        SetPropVisible("text", type == "text");
        SetPropVisible("font", type == "field" || type == "text" || type == "qtyRow");
        SetPropVisible("fontSize", type == "field" || type == "text" || type == "qtyRow");
        SetPropVisible("align", type == "field" || type == "text");
        SetPropVisible("maxLines", type == "field" || type == "text");
        SetPropVisible("color", type == "field" || type == "text" || type == "qtyRow" || type == "lineH" || type == "lineV");
        SetPropVisible("minusColor", type == "qtyRow");
        SetPropVisible("plusColor", type == "qtyRow");
        SetPropVisible("borderColor", type == "qtyRow");
        SetPropVisible("borderWidth", type == "qtyRow");
        SetPropVisible("borderRadius", type == "qtyRow");
        SetPropVisible("iconSize", type == "qtyRow");
        SetPropVisible("btnSize", type == "qtyRow");
        SetPropVisible("minusSize", type == "qtyRow");
        SetPropVisible("plusSize", type == "qtyRow");
        SetPropVisible("lineThick", type == "lineH" || type == "lineV");
        SetPropVisible("style", type == "field" || type == "text" || type == "qtyRow");

        SetPropVisible("imgFit", type == "image");
        SetPropVisible("imgPadding", type == "image");
        SetPropVisible("imgBg", type == "image");
        SetPropVisible("imgRadius", type == "image");

        // The same size, color and font editors serve qty rows and lines, so their labels change
        // to describe what they control for the current type.
        if (_propRows.TryGetValue("fontSize:label", out var fsLabel) && fsLabel is Label fsl)
        {
            fsl.Text = type == "qtyRow" ? "Qty number size" : "Font size";
        }

        if (_propRows.TryGetValue("color:label", out var colLabel) && colLabel is Label cl)
        {
            cl.Text = type switch
            {
                "qtyRow" => "Qty number color",
                "lineH" or "lineV" => "Line color",
                _ => "Text color"
            };
        }

        if (_propRows.TryGetValue("font:label", out var fontLabel) && fontLabel is Label fl)
        {
            fl.Text = type == "qtyRow" ? "Qty number font" : "Font family";
        }

        // The table is laid out again after rows change height, and the scroll position is reset
        // so the visible rows start at the top.
        _propsTable?.PerformLayout();
        _propsHost.PerformLayout();
        _propsHost.AutoScrollPosition = new Point(0, 0);
    }

    /// <summary>
    /// Connects canvas events to the grid refresh methods, and each grid editor's change event to
    /// ApplyPropsToSelection. The name, device and active controls are left out because SaveAsync
    /// reads them only when saving.
    /// </summary>
    private void WireEvents()
    {
        _canvas.SelectionChanged += (_, _) => LoadPropsFromSelection();
        // Runs after canvas-side edits such as dragging: the header and the selected element's
        // values are read again. It is ignored while the dialog itself is filling the controls.
        _canvas.DocumentChanged += (_, _) =>
        {
            if (_suppressProps)
            {
                return;
            }

            SyncCardFieldsFromCanvas();
            if (_canvas.SelectedElement != null)
            {
                LoadPropsFromSelection();
            }
        };
        _canvas.UndoStateChanged += (_, _) => UpdateUndoButton();
        foreach (Control c in new Control[]
                 {
                     _cmbFieldKey, _txtFixedPrefix, _txtText, _cmbFontName, _numFontSize, _chkBold, _chkItalic,
                     _txtColor, _txtMinusBtnColor, _txtPlusBtnColor, _txtBorderColor, _numBorderWidth, _numBorderRadius,
                     _numIconSize, _numMinusBtnSize, _numPlusBtnSize,
                     _numLineThickness, _cmbAlign, _numMaxLines, _cmbImgFit, _numImgPadding, _txtImgBackground, _numImgRadius,
                     _numX, _numY, _numW, _numH,
                     _numCardHeight, _numCardWidth, _numCardPadding, _numCardRadius, _txtBackground, _txtCardBorder
                 })
        {
            switch (c)
            {
                // Switch cases are tried in order, so the editable field-key combo must come
                // before the general ComboBox case; it reacts to typed text, while list-style
                // combos react to a new selection.
                case ComboBox editable when editable.DropDownStyle == ComboBoxStyle.DropDown:
                    editable.TextChanged += (s, e) => ApplyPropsToSelection();
                    break;
                case ComboBox combo:
                    combo.SelectedIndexChanged += (s, e) => ApplyPropsToSelection();
                    break;
                case CheckBox check:
                    check.CheckedChanged += (s, e) => ApplyPropsToSelection();
                    break;
                case NumericUpDown num:
                    num.ValueChanged += (s, e) => ApplyPropsToSelection();
                    break;
                default:
                    // Text boxes fall through to TextChanged, so each keystroke calls
                    // ApplyPropsToSelection.
                    c.TextChanged += (s, e) => ApplyPropsToSelection();
                    break;
            }
        }

        // Setting both buttons' size copies the value into the minus and plus boxes under
        // _suppressProps, so their handlers skip, and then one ApplyPropsToSelection writes all
        // three. Setting 32 gives minus 32 and plus 32. During LoadPropsFromSelection the guard
        // also stops this handler from overwriting separately stored sizes.
        _numBtnSize.ValueChanged += (_, _) =>
        {
            if (_suppressProps)
            {
                return;
            }

            _suppressProps = true;
            try
            {
                _numMinusBtnSize.Value = _numBtnSize.Value;
                _numPlusBtnSize.Value = _numBtnSize.Value;
            }
            finally
            {
                _suppressProps = false;
            }

            ApplyPropsToSelection();
        };
    }

    private void UpdateUndoButton()
    {
        // Built in BuildLayout, so the null check only matters if this runs before then.
        if (_btnUndo != null)
        {
            _btnUndo.Enabled = _canvas.CanUndo;
        }
    }

    /// <summary>
    /// In create mode it loads the default body. In edit mode it fetches the layout and fills the
    /// name, active flag, device and canvas. On a failed or malformed response it shows the message
    /// and returns without loading a body.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_id is not { } id || id <= 0)
        {
            _canvas.LoadBody(BillingCardLayoutUiHelper.DefaultBody());
            SyncCardFieldsFromCanvas();
            UpdateUndoButton();
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var res = await _api.GetAsync("/billing-card-layouts/" + id, CancellationToken.None).ConfigureAwait(true);
        // Loading goes ahead only when the call succeeds, data is present and that data holds an
        // "item" property.
        if (!res.Success || res.Data is not { } data || !data.TryGetProperty("item", out var item))
        {
            MessageBox.Show(this, res.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _txtName.Text = BillingCardLayoutUiHelper.ReadStr(item, "TemplateName");
        _chkActive.Checked = BillingCardLayoutUiHelper.ReadBool(item, "IsActive", true);
        var dev = BillingCardLayoutUiHelper.ReadStr(item, "DeviceTarget", "Mobile");
        // The stored device is compared without regard to case: "tablet" selects Tablet, and any
        // other value, such as "Desktop", falls back to Mobile.
        var devIx = _cmbDeviceTarget.FindStringExact(string.Equals(dev, "Tablet", StringComparison.OrdinalIgnoreCase) ? "Tablet" : "Mobile");
        _cmbDeviceTarget.SelectedIndex = devIx >= 0 ? devIx : 0;
        if (item.TryGetProperty("BodyJson", out var bodyEl))
        {
            // BodyJson may arrive as a string holding JSON text, where a null string parses as
            // "{}", or as an inline object whose raw text is parsed. A root that is not an object
            // gives null, and the canvas is left as it was.
            JsonObject? root = bodyEl.ValueKind == System.Text.Json.JsonValueKind.String
                ? JsonNode.Parse(bodyEl.GetString() ?? "{}") as JsonObject
                : JsonNode.Parse(bodyEl.GetRawText()) as JsonObject;
            if (root != null)
            {
                _canvas.LoadBody(root);
            }
        }

        // Runs even when no BodyJson was present, so the header always reflects the canvas.
        SyncCardFieldsFromCanvas();
        UpdateUndoButton();
    }

    /// <summary>
    /// Values are clamped because assigning NumericUpDown.Value outside Minimum to Maximum throws.
    /// A canvas height of 400 shows as 320. The clamped value is not written back to the canvas
    /// here; that only happens on the next edit, through ApplyPropsToSelection.
    /// </summary>
    private void SyncCardFieldsFromCanvas()
    {
        _suppressProps = true;
        try
        {
            _numCardHeight.Value = Clamp(_numCardHeight, (decimal)_canvas.CardMinHeightDp);
            _numCardWidth.Value = Clamp(_numCardWidth, (decimal)_canvas.CardWidthDp);
            _numCardPadding.Value = Clamp(_numCardPadding, (decimal)_canvas.CardPaddingDp);
            _numCardRadius.Value = Clamp(_numCardRadius, (decimal)_canvas.CardRadiusDp);
            _txtBackground.Text = _canvas.BackgroundHex;
            _txtCardBorder.Text = _canvas.BorderColorHex;
        }
        finally
        {
            _suppressProps = false;
        }
    }

    /// <summary>
    /// With no selection it only hides the element rows. Otherwise it sets row visibility for the
    /// type, then fills the editors under _suppressProps so nothing is written back. The early
    /// returns for image and line leave the text and qty editors holding earlier values; those rows
    /// are hidden, and ApplyPropsToSelection writes only the current type's keys.
    /// </summary>
    private void LoadPropsFromSelection()
    {
        var el = _canvas.SelectedElement;
        if (el == null)
        {
            ApplyTypeEnablement(null);
            return;
        }

        var t = BillingCardLayoutUiHelper.CanonicalType(BillingCardLayoutUiHelper.ReadStr(el, "type"));
        ApplyTypeEnablement(t);
        _suppressProps = true;
        try
        {
            // Position defaults of 0, 0, 100 and 10 match the editors' starting values; each value
            // read is clamped into its box's range.
            _numX.Value = Clamp(_numX, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "xPct", 0));
            _numY.Value = Clamp(_numY, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "yPct", 0));
            _numW.Value = Clamp(_numW, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "wPct", 100));
            _numH.Value = Clamp(_numH, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "hPct", 10));
            if (t == "image")
            {
                SelectImageFit(BillingCardLayoutUiHelper.ReadStr(el, "imageFit", "cover"));
                _numImgPadding.Value = Clamp(_numImgPadding, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "imagePaddingDp", 0));
                _txtImgBackground.Text = BillingCardLayoutUiHelper.ReadStr(el, "imageBackground", "#FFFFFF");
                _numImgRadius.Value = Clamp(_numImgRadius, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "borderRadiusDp", 8));
                return;
            }

            if (t == "lineH" || t == "lineV")
            {
                _txtColor.Text = BillingCardLayoutUiHelper.ReadStr(el, "color", "#9AA3AD");
                _numLineThickness.Value = Clamp(_numLineThickness, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "thicknessDp", 2));
                return;
            }

            SelectFieldKey(BillingCardLayoutUiHelper.ReadStr(el, "fieldKey"));
            _txtFixedPrefix.Text = BillingCardLayoutUiHelper.ReadStr(el, "fixedPrefix");
            _txtText.Text = BillingCardLayoutUiHelper.ReadStr(el, "text");
            SelectFont(BillingCardLayoutUiHelper.ReadStr(el, "fontName", "Arial"));
            // A missing font size defaults to 15 for a qty row and 12 for everything else.
            _numFontSize.Value = Clamp(_numFontSize, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "fontSizeDp", t == "qtyRow" ? 15 : 12));
            _chkBold.Checked = BillingCardLayoutUiHelper.ReadBool(el, "bold", true);
            _chkItalic.Checked = BillingCardLayoutUiHelper.ReadBool(el, "italic", false);
            _txtColor.Text = BillingCardLayoutUiHelper.ReadStr(el, "color", "#1A1A1A");
            SelectAlign(BillingCardLayoutUiHelper.ReadStr(el, "align", "left"));
            _numMaxLines.Value = Clamp(_numMaxLines, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "maxLines", 1));
            if (t == "qtyRow")
            {
                // If separate minus or plus colors are missing, both fall back to the shared
                // btnColor value, which itself defaults to "#1565C0".
                var legacyBtn = BillingCardLayoutUiHelper.ReadStr(el, "btnColor", "#1565C0");
                _txtMinusBtnColor.Text = BillingCardLayoutUiHelper.ReadStr(el, "minusBtnColor", legacyBtn);
                _txtPlusBtnColor.Text = BillingCardLayoutUiHelper.ReadStr(el, "plusBtnColor", legacyBtn);
                _txtBorderColor.Text = BillingCardLayoutUiHelper.ReadStr(el, "borderColor", "#E0E4EA");
                _numBorderWidth.Value = Clamp(_numBorderWidth, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "borderWidthDp", 1));
                _numBorderRadius.Value = Clamp(_numBorderRadius, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "borderRadiusDp", 8));
                _numIconSize.Value = Clamp(_numIconSize, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "iconSizeDp", 18));
                // The shared btnSizeDp value fills the both-buttons box and is the fallback for
                // each separate size. It is written under _suppressProps, so its handler does not
                // copy it over the loaded minus and plus sizes.
                var legacySize = BillingCardLayoutUiHelper.ReadDouble(el, "btnSizeDp", 28);
                _numBtnSize.Value = Clamp(_numBtnSize, (decimal)legacySize);
                _numMinusBtnSize.Value = Clamp(_numMinusBtnSize, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "minusBtnSizeDp", legacySize));
                _numPlusBtnSize.Value = Clamp(_numPlusBtnSize, (decimal)BillingCardLayoutUiHelper.ReadDouble(el, "plusBtnSizeDp", legacySize));
            }
        }
        finally
        {
            _suppressProps = false;
        }
    }

    /// <summary>
    /// Records a single undo snapshot, then writes every value inside RunWithoutUndo so the canvas
    /// setters don't each record their own step. Card settings are written even with no selection.
    /// A return inside the lambda only ends the lambda, so NotifyElementPropertyChanged still runs
    /// once for every call that gets past the guard.
    /// </summary>
    private void ApplyPropsToSelection()
    {
        if (_suppressProps)
        {
            return;
        }

        _canvas.PushUndoForPropertyEdit();

        _canvas.RunWithoutUndo(() =>
        {
        _canvas.CardMinHeightDp = (float)_numCardHeight.Value;
        _canvas.CardWidthDp = (float)_numCardWidth.Value;
        _canvas.CardPaddingDp = (float)_numCardPadding.Value;
        _canvas.CardRadiusDp = (float)_numCardRadius.Value;
        _canvas.BackgroundHex = _txtBackground.Text.Trim();
        _canvas.BorderColorHex = _txtCardBorder.Text.Trim();

        var el = _canvas.SelectedElement;
        if (el == null)
        {
            return;
        }

        // Position and size are written for every element type before the type-specific keys.
        el["xPct"] = (double)_numX.Value;
        el["yPct"] = (double)_numY.Value;
        el["wPct"] = (double)_numW.Value;
        el["hPct"] = (double)_numH.Value;
        // The canonical type is written back, so the element's type string is stored in canonical
        // form after any edit.
        var t = BillingCardLayoutUiHelper.CanonicalType(BillingCardLayoutUiHelper.ReadStr(el, "type"));
        if (t == "image")
        {
            el["type"] = "image";
            el["imageFit"] = SelectedImageFit();
            el["imagePaddingDp"] = (double)_numImgPadding.Value;
            el["imageBackground"] = _txtImgBackground.Text.Trim();
            el["borderRadiusDp"] = (double)_numImgRadius.Value;
            return;
        }

        if (t == "lineH" || t == "lineV")
        {
            el["type"] = t;
            el["color"] = _txtColor.Text.Trim();
            el["thicknessDp"] = (double)_numLineThickness.Value;
            return;
        }

        if (t == "qtyRow")
        {
            el["type"] = "qtyRow";
            el["fontSizeDp"] = (double)_numFontSize.Value;
            el["fontName"] = _cmbFontName.SelectedItem?.ToString() ?? "Arial";
            el["color"] = _txtColor.Text.Trim();
            el["bold"] = _chkBold.Checked;
            el["italic"] = _chkItalic.Checked;
            el["minusBtnColor"] = _txtMinusBtnColor.Text.Trim();
            el["plusBtnColor"] = _txtPlusBtnColor.Text.Trim();
            // btnColor mirrors the minus color, so a reader of the single shared key still finds a
            // value that matches the minus button.
            el["btnColor"] = _txtMinusBtnColor.Text.Trim();
            el["borderColor"] = _txtBorderColor.Text.Trim();
            el["borderWidthDp"] = (double)_numBorderWidth.Value;
            el["borderRadiusDp"] = (double)_numBorderRadius.Value;
            el["iconSizeDp"] = (double)_numIconSize.Value;
            // btnSizeDp is stored too; on load it is the fallback for the minus and plus sizes.
            el["btnSizeDp"] = (double)_numBtnSize.Value;
            el["minusBtnSizeDp"] = (double)_numMinusBtnSize.Value;
            el["plusBtnSizeDp"] = (double)_numPlusBtnSize.Value;
            return;
        }

        // Every remaining type gets the full text key set, including both fieldKey and text,
        // whichever of them its rows show.
        el["type"] = t;
        // The combo text may be a "key — label" entry or free typed text, and NormalizeFieldKey
        // receives either form.
        el["fieldKey"] = BillingCardLayoutUiHelper.NormalizeFieldKey(_cmbFieldKey.Text);
        el["fixedPrefix"] = _txtFixedPrefix.Text;
        el["text"] = _txtText.Text;
        el["fontSizeDp"] = (double)_numFontSize.Value;
        el["fontName"] = _cmbFontName.SelectedItem?.ToString() ?? "Arial";
        el["color"] = _txtColor.Text.Trim();
        el["bold"] = _chkBold.Checked;
        el["italic"] = _chkItalic.Checked;
        el["align"] = _cmbAlign.SelectedItem?.ToString() ?? "left";
        // The box allows no decimals, so the cast to int loses nothing.
        el["maxLines"] = (int)_numMaxLines.Value;
        });

        _canvas.NotifyElementPropertyChanged();
    }

    /// <summary>
    /// Returns false when the canvas had nothing to undo. After a successful undo, the header,
    /// property grid and undo button are refreshed from the restored document, and focus returns to
    /// the canvas.
    /// </summary>
    private bool DoUndo()
    {
        if (!_canvas.Undo())
        {
            return false;
        }

        SyncCardFieldsFromCanvas();
        LoadPropsFromSelection();
        UpdateUndoButton();
        _canvas.Focus();
        return true;
    }

    /// <summary>
    /// A blank or whitespace-only name stops the save with a warning. Otherwise the request is
    /// built once, posted to the update or create route, and retried as a PUT if an update fails.
    /// The dialog closes with OK only on success.
    /// </summary>
    private async Task SaveAsync()
    {
        var name = _txtName.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "Template name is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var req = new JsonObject
        {
            ["templateName"] = name,
            ["description"] = string.Equals(_cmbDeviceTarget.SelectedItem?.ToString(), "Tablet", StringComparison.OrdinalIgnoreCase)
                ? "Tablet product card layout"
                : "Mobile product card layout",
            ["deviceTarget"] = _cmbDeviceTarget.SelectedItem?.ToString() ?? "Mobile",
            ["isActive"] = _chkActive.Checked,
            ["applyToCurrentBusiness"] = true,
            ["bodyJson"] = JsonNode.Parse(_canvas.BuildBody().ToJsonString())
        };
        // The same JSON string is used for the POST and for the PUT retry.
        var json = req.ToJsonString();
        ApiResponseDto res;
        if (_id is { } uid && uid > 0)
        {
            res = await _api.PostJsonRawAsync("/billing-card-layouts/" + uid + "/update", json, CancellationToken.None)
                .ConfigureAwait(true);
        }
        else
        {
            res = await _api.PostJsonRawAsync("/billing-card-layouts/create", json, CancellationToken.None)
                .ConfigureAwait(true);
        }

        // Retry an update as PUT once.
        if (!res.Success && _id is { } putId && putId > 0)
        {
            // Create calls are never retried. The PUT result replaces the POST result, so if both
            // fail, only the PUT message is shown.
            res = await _api.PutJsonRawAsync("/billing-card-layouts/" + putId, json, CancellationToken.None).ConfigureAwait(true);
        }

        if (!res.Success)
        {
            // The extra hint is added only when the message is exactly "Not found.", compared
            // without regard to case.
            var hint = string.Equals(res.Message, "Not found.", StringComparison.OrdinalIgnoreCase)
                ? "\n\nThe API you are connected to does not have Billing Card Layout routes yet.\n" +
                  "Use local XAMPP API, or upload the updated api/ folder to api-server.example."
                : "";
            MessageBox.Show(this, res.Message + hint, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// A blank key selects the empty first entry. Otherwise the first entry equal to the key, or
    /// starting with "key —" or "key ", is selected, compared without regard to case; "price" would
    /// match "price — Price". A key with no match is placed into the editable text instead.
    /// </summary>
    private void SelectFieldKey(string? fieldKey)
    {
        if (string.IsNullOrWhiteSpace(fieldKey))
        {
            _cmbFieldKey.SelectedIndex = 0;
            return;
        }

        for (int i = 0; i < _cmbFieldKey.Items.Count; i++)
        {
            var s = _cmbFieldKey.Items[i]?.ToString() ?? "";
            if (s.Equals(fieldKey, StringComparison.OrdinalIgnoreCase)
                || s.StartsWith(fieldKey + " —", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith(fieldKey + " ", StringComparison.OrdinalIgnoreCase))
            {
                _cmbFieldKey.SelectedIndex = i;
                return;
            }
        }

        // Possible because the combo uses DropDown style; the TextChanged this raises runs under
        // _suppressProps while loading.
        _cmbFieldKey.Text = fieldKey;
    }

    /// <summary>
    /// FindStringExact ignores case; a font that isn't in the list falls back to the first font.
    /// </summary>
    private void SelectFont(string? font)
    {
        var ix = _cmbFontName.FindStringExact(font);
        _cmbFontName.SelectedIndex = ix >= 0 ? ix : 0;
    }

    /// <summary>
    /// The stored value is normalized first, then matched against each option's key; no match
    /// selects the first option.
    /// </summary>
    private void SelectImageFit(string? fit)
    {
        var norm = BillingCardLayoutUiHelper.NormalizeImageFit(fit);
        for (int i = 0; i < BillingCardLayoutUiHelper.ImageFitOptions.Length; i++)
        {
            if (BillingCardLayoutUiHelper.ImageFitOptions[i].Key == norm)
            {
                _cmbImgFit.SelectedIndex = i;
                return;
            }
        }

        _cmbImgFit.SelectedIndex = 0;
    }

    /// <summary>
    /// An index outside the options, such as -1 with nothing selected, gives "cover".
    /// </summary>
    private string SelectedImageFit()
    {
        var i = _cmbImgFit.SelectedIndex;
        return i >= 0 && i < BillingCardLayoutUiHelper.ImageFitOptions.Length
            ? BillingCardLayoutUiHelper.ImageFitOptions[i].Key
            : "cover";
    }

    /// <summary>
    /// An unknown alignment falls back to the first entry in the list.
    /// </summary>
    private void SelectAlign(string? align)
    {
        var ix = _cmbAlign.FindStringExact(align);
        _cmbAlign.SelectedIndex = ix >= 0 ? ix : 0;
    }

    /// <summary>
    /// The default of one decimal place gives a 0.5 step; passing 0 decimals gives whole numbers
    /// stepping by 1. Every box starts 120 px wide.
    /// </summary>
    private static NumericUpDown Num(decimal min, decimal max, decimal val, int decimals = 1)
    {
        return new NumericUpDown
        {
            Minimum = min,
            Maximum = max,
            Value = val,
            DecimalPlaces = decimals,
            Increment = decimals > 0 ? 0.5m : 1,
            Width = 120
        };
    }

    /// <summary>
    /// Keeps v within the box's range before assignment. For a 0 to 100 box, 130 becomes 100 and -5
    /// becomes 0.
    /// </summary>
    private static decimal Clamp(NumericUpDown n, decimal v)
    {
        return Math.Max(n.Minimum, Math.Min(n.Maximum, v));
    }
}
