/*
 * Shows the ecommerce popup offers from the admin API in a read-only grid and lets the user add or
 * edit one through a modal dialog. The form loads its list on the Load event and again after each
 * successful save, and every request first sets the bearer token from SessionContext. The nested
 * dialog is filled from the selected grid row and checks the title and date order when it closes
 * with OK. It then builds a dictionary payload, which the form tags with a source value and sends
 * with PUT when the row carried an id above zero, or with POST otherwise. Chosen images are
 * compressed and held as Base64 in the dialog, and they are added to the payload only when one was
 * picked in that session.
 */
using System.Data;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms
{
    /// <summary>
    /// Holds one API client passed in by the caller and uses it for both loading and saving. All
    /// handlers await with ConfigureAwait(true), so code after each request runs on the UI thread
    /// and can touch controls.
    /// </summary>
    public sealed class EcommOffersForm : Form
    {
        private readonly DorreViaApiClient _api;
        /// <summary>
        /// The grid is read-only and allows only single, full-row selection, so CurrentRow names
        /// exactly one offer for Edit. Its DataSource is replaced on every reload.
        /// </summary>
        private readonly DataGridView _grid = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells
        };

        /// <summary>
        /// Sits in the toolbar after the buttons and shows either the offer count or the last load
        /// error.
        /// </summary>
        private readonly Label _status = new() { AutoSize = true, Tag = "Welcome" };

        /// <summary>
        /// The constructor only builds the layout and wires events. The first request waits for the
        /// Load event, so the window exists before any warning box is shown with it as owner.
        /// </summary>
        public EcommOffersForm(DorreViaApiClient api)
        {
            _api = api;
            Text = "Ecommerce Offers";
            Width = 1100;
            Height = 680;
            StartPosition = FormStartPosition.CenterScreen;

            // WrapContents is false, so the buttons and the status label stay on one line.
            var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(4) };
            var addBtn = new Button { Text = "Add", Tag = "Primary", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var edtBtn = new Button { Text = "Edit", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var reload = new Button { Text = "Reload", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            tools.Controls.Add(addBtn);
            tools.Controls.Add(edtBtn);
            tools.Controls.Add(reload);
            tools.Controls.Add(_status);

            // Three rows: a fixed 48 px toolbar, an auto-sized hint and a grid that takes all
            // remaining height.
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var hint = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 0, 4, 8) };
            // A MaximumSize of width 980 and height 0 lets the hint wrap at 980 px and grow
            // downward; the auto-size row grows with it.
            hint.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(980, 0),
                ForeColor = SystemColors.GrayText,
                Text = "Upload separate images for the website offer popup and the LordeDor mobile app popup. If mobile image is omitted, the website image is used on the app."
            });

            var gridFrame = new Panel { Dock = DockStyle.Fill, Tag = "GridFrame", Padding = new Padding(2) };
            gridFrame.Controls.Add(_grid);

            main.Controls.Add(tools, 0, 0);
            main.Controls.Add(hint, 0, 1);
            main.Controls.Add(gridFrame, 0, 2);
            Controls.Add(main);

            // Headers are renamed after every binding, because each reload sets a new DataSource
            // and the grid rebuilds its columns.
            _grid.DataBindingComplete += (_, _) => DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            _grid.CellDoubleClick += async (_, e) =>
            {
                // RowIndex is -1 for the header row, so double-clicking a column header does not
                // open the editor.
                if (e.RowIndex >= 0)
                    await EditSelectedAsync().ConfigureAwait(true);
            };
            // A null row puts the dialog in add mode: OfferId stays 0 and the save goes out as a
            // POST.
            addBtn.Click += async (_, _) => await EditAsync(null).ConfigureAwait(true);
            edtBtn.Click += async (_, _) => await EditSelectedAsync().ConfigureAwait(true);
            reload.Click += async (_, _) => await ReloadAsync().ConfigureAwait(true);

            // The theme is applied after all controls are added so that it reaches every child.
            ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
            Load += async (_, _) => await ReloadAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Reloads the offer list from the server, replaces the grid data and updates the status
        /// label, or clears the grid and warns the user when the response cannot be used.
        /// </summary>
        private async Task ReloadAsync()
        {
            // The token is read again on each call, so a token changed in the session since the
            // last request is used.
            _api.SetBearerToken(SessionContext.BearerToken);
            var res = await _api.GetAsync("/ecomm/admin/offers").ConfigureAwait(true);
            // A failed request, a missing body, a missing "items" property and an "items" value
            // that is not an array are all handled the same way. For example, {"items": null} has
            // ValueKind Null and takes this branch.
            if (!res.Success || res.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                // Clearing the grid stops the user from editing rows left over from an earlier
                // load.
                _grid.DataSource = null;
                _status.Text = res.Message ?? "Failed to load.";
                MessageBox.Show(this, res.Message ?? "Failed to load offers.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Column names come from the JSON property names, which is why the dialog looks each
            // field up under both PascalCase and camelCase names.
            _grid.DataSource = JsonGridHelper.JsonArrayToDataTable(items);
            // For example, a three-element array shows "3 offer(s)".
            _status.Text = $"{items.GetArrayLength()} offer(s)";
        }

        private async Task EditSelectedAsync()
        {
            // Does nothing when there is no current row or the row is not backed by a DataRowView.
            if (_grid.CurrentRow?.DataBoundItem is not DataRowView drv)
                return;
            await EditAsync(drv).ConfigureAwait(true);
        }

        /// <summary>
        /// Opens the dialog, sends its payload and reloads on success. Cancel or an error leaves
        /// the grid as it was.
        /// </summary>
        private async Task EditAsync(DataRowView? drv)
        {
            // The dialog is disposed when this method ends, after BuildPayload has read its
            // fields.
            using var dlg = new OfferEditDialog(drv);
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            var payload = dlg.BuildPayload();
            // Set after BuildPayload, so this key always carries this value.
            payload["source"] = "ERPWindows";

            _api.SetBearerToken(SessionContext.BearerToken);
            ApiResponseDto res;
            // An id from the selected row goes into the PUT path. A new offer, or a row whose id
            // could not be read as a positive integer, is sent as a POST.
            if (dlg.OfferId > 0)
                res = await _api.PutJsonAsync($"/ecomm/admin/offers/{dlg.OfferId}", payload).ConfigureAwait(true);
            else
                res = await _api.PostJsonAsync("/ecomm/admin/offers", payload).ConfigureAwait(true);

            // On failure the grid is not reloaded.
            if (!res.Success)
            {
                MessageBox.Show(this, res.Message ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            await ReloadAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Modal editor for one offer. It is filled from a grid row or left at its defaults, checks
        /// the input on OK, and turns the controls into the request dictionary.
        /// </summary>
        private sealed class OfferEditDialog : Form
        {
            /// <summary>
            /// Read once from the row's OfferId column; it is 0 for a new offer or when the column
            /// is missing or cannot be parsed.
            /// </summary>
            public int OfferId { get; }
            private readonly TextBox _title;
            private readonly TextBox _bodyHtml;
            private readonly TextBox _ctaLabel;
            private readonly TextBox _ctaUrl;
            private readonly DateTimePicker _startsAt;
            private readonly DateTimePicker _endsAt;
            private readonly CheckBox _showOnOpen;
            private readonly CheckBox _repeatEveryVisit;
            private readonly CheckBox _active;
            private readonly Label _webImgLabel;
            private readonly Label _mobileImgLabel;
            /// <summary>
            /// These four fields stay null until an image is picked. Each pair is replaced together
            /// on a successful pick, and BuildPayload sends a pair only when its Base64 part is not
            /// blank.
            /// </summary>
            private string? _contentBase64;
            private string? _fileName;
            private string? _contentBase64Mobile;
            private string? _fileNameMobile;

            public OfferEditDialog(DataRowView? drv)
            {
                _title = new TextBox { BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Top, Height = 28 };
                _bodyHtml = new TextBox
                {
                    BorderStyle = BorderStyle.FixedSingle,
                    Dock = DockStyle.Top,
                    Height = 88,
                    Multiline = true,
                    ScrollBars = ScrollBars.Vertical,
                    AcceptsReturn = true
                };
                _ctaLabel = new TextBox { BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Top, Height = 28 };
                _ctaUrl = new TextBox { BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Top, Height = 28 };
                // ShowCheckBox with Checked false means "no date". BuildPayload sends null for an
                // unchecked picker, and ApplyDate checks it only when the row has a readable date.
                _startsAt = new DateTimePicker
                {
                    Format = DateTimePickerFormat.Custom,
                    CustomFormat = "dd-MMM-yyyy HH:mm",
                    ShowCheckBox = true,
                    Checked = false,
                    Width = 300,
                    Height = 28,
                    Margin = new Padding(0)
                };
                _endsAt = new DateTimePicker
                {
                    Format = DateTimePickerFormat.Custom,
                    CustomFormat = "dd-MMM-yyyy HH:mm",
                    ShowCheckBox = true,
                    Checked = false,
                    Width = 300,
                    Height = 28,
                    Margin = new Padding(0)
                };
                // For a new offer, Show on open and Active start checked and repeat-every-visit
                // starts unchecked.
                _showOnOpen = new CheckBox { Text = "Show on open", AutoSize = true, Checked = true };
                _repeatEveryVisit = new CheckBox
                {
                    Text = "Show every page load until expired/inactive",
                    AutoSize = true,
                    Checked = false,
                    Margin = new Padding(0, 4, 0, 0)
                };
                _active = new CheckBox { Text = "Active", AutoSize = true, Checked = true };
                _webImgLabel = new Label { AutoSize = true, Text = "No new website image selected", Margin = new Padding(0, 2, 0, 0) };
                _mobileImgLabel = new Label { AutoSize = true, Text = "No new mobile app image selected", Margin = new Padding(0, 2, 0, 0) };

                // Cell returns null for a missing column, and ToInt turns that into 0, so add mode
                // is chosen.
                OfferId = drv == null ? 0 : ToInt(Cell(drv, "OfferId", "offerId"));

                Text = OfferId > 0 ? "Edit offer" : "Add offer";
                Width = 680;
                Height = 820;
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;

                if (drv != null)
                {
                    _title.Text = CellStr(drv, "Title", "title");
                    _bodyHtml.Text = CellStr(drv, "BodyHtml", "bodyHtml");
                    _ctaLabel.Text = CellStr(drv, "CtaLabel", "ctaLabel");
                    _ctaUrl.Text = CellStr(drv, "CtaUrl", "ctaUrl");
                    // ToBool gives false for a missing or DBNull column, so editing a row without
                    // these columns unchecks these boxes.
                    _showOnOpen.Checked = ToBool(Cell(drv, "ShowOnOpen", "showOnOpen"));
                    _repeatEveryVisit.Checked = ToBool(Cell(drv, "RepeatEveryVisit", "repeatEveryVisit"));
                    _active.Checked = ToBool(Cell(drv, "IsActive", "isActive"));
                    // The keys are tried in order, and the first column present in the table wins,
                    // even when its value is DBNull.
                    ApplyDate(_startsAt, Cell(drv, "StartsAtUtc", "startsAtUtc", "startsAt"));
                    ApplyDate(_endsAt, Cell(drv, "EndsAtUtc", "endsAtUtc", "endsAt"));
                    // Only the label changes. No image data is loaded, so the payload carries an
                    // image only if a new one is picked.
                    if (!string.IsNullOrWhiteSpace(CellStr(drv, "ImagePath", "imagePath")))
                        _webImgLabel.Text = "Current website image kept unless you pick a new one";
                    if (!string.IsNullOrWhiteSpace(CellStr(drv, "ImagePathMobile", "imagePathMobile")))
                        _mobileImgLabel.Text = "Current mobile app image kept unless you pick a new one";
                }

                // RowCount starts at 0 because AddFieldRow adds each row style as it places a row.
                var table = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 2,
                    Padding = new Padding(16, 12, 16, 20),
                    RowCount = 0
                };
                // 130 px for the labels; the field column takes the rest of the width.
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

                // Places a label and a control in the next row. The row index is the current
                // RowStyles count, so rows stack in call order, and no other code may add row
                // styles to this table.
                void AddFieldRow(string label, Control field, bool autoSize = false, float absoluteHeight = 36f)
                {
                    var row = table.RowStyles.Count;
                    table.RowStyles.Add(autoSize
                        ? new RowStyle(SizeType.AutoSize)
                        : new RowStyle(SizeType.Absolute, absoluteHeight));
                    var l = new Label
                    {
                        Text = label,
                        AutoSize = true,
                        Dock = DockStyle.Top,
                        TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                        Margin = new Padding(0, 8, 10, 4),
                        Padding = new Padding(0, 2, 0, 0)
                    };
                    field.Margin = new Padding(0, 4, 0, 8);
                    // Undocked controls are docked to the top so they stretch across the column. A
                    // DateTimePicker passed directly keeps its own width.
                    if (field.Dock == DockStyle.None && field is not DateTimePicker)
                        field.Dock = DockStyle.Top;
                    table.Controls.Add(l, 0, row);
                    table.Controls.Add(field, 1, row);
                }

                AddFieldRow("Title", _title, false, 40f);
                AddFieldRow("Body HTML", _bodyHtml, false, 110f);
                AddFieldRow("CTA label", _ctaLabel, false, 40f);
                AddFieldRow("CTA URL", _ctaUrl, false, 40f);
                AddFieldRow("Valid from IST", WrapDatePicker(_startsAt), false, 40f);
                AddFieldRow("Valid to IST", WrapDatePicker(_endsAt), false, 40f);
                var flagsRow = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = true,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(0, 2, 0, 2),
                    Margin = new Padding(0)
                };
                _showOnOpen.Margin = new Padding(0, 4, 20, 4);
                _showOnOpen.AutoSize = true;
                _active.Margin = new Padding(0, 4, 0, 4);
                _active.AutoSize = true;
                flagsRow.Controls.Add(_showOnOpen);
                flagsRow.Controls.Add(_active);
                // The flags panel wraps, so the two checkboxes drop to a second line if the column
                // is too narrow.
                AddFieldRow("Flags", flagsRow, false, 42f);
                AddFieldRow("Popup", _repeatEveryVisit, false, 40f);
                // These rows auto-size, so the wrapped hint and status texts can make them taller.
                AddFieldRow("Website", BuildImageRow(PickWebImage, _webImgLabel,
                    "Website popup: 880 × 640 px (landscape). Max 8 MB — JPG/PNG/WebP/GIF. Aim ~100–300 KB."), true);
                AddFieldRow("Mobile app", BuildImageRow(PickMobileImage, _mobileImgLabel,
                    "Mobile app popup: 1080 × 660 px (landscape). Max 8 MB — JPG/PNG/WebP/GIF. Aim ~80–250 KB."), true);

                // Both buttons close the dialog through their DialogResult. OnFormClosing can
                // cancel an OK close when the input is invalid.
                var save = new Button { Text = "Save", DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var footer = DialogChromeHelper.BuildStandardFooter(save, cancel);
                footer.Height = 88;
                // The scroll host is added before the footer: docking runs from the last control added,
                // so the docked footer is placed first and the filling scroll host takes only the
                // space it leaves.
                Controls.Add(DialogChromeHelper.CreateScrollHost(table, 100));
                Controls.Add(footer);
                // Enter triggers Save and Escape triggers Cancel.
                AcceptButton = save;
                CancelButton = cancel;
                ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
                DialogChromeHelper.ApplyPopupWindowSize(this, 700, 860, 600, 700, true);
                DialogChromeHelper.StyleSaveCancelOnForm(this);

                // The scroll extent is refreshed on Shown, after the theme and the window size
                // have changed the layout.
                Shown += (_, _) => DialogChromeHelper.RefreshScrollExtent(table);
            }

            /// <summary>
            /// Places the picker at a fixed position inside a top-docked panel, so the panel
            /// stretches with the column while the picker stays 300 px wide. The 310 px minimum
            /// keeps the panel from clipping it.
            /// </summary>
            private static Control WrapDatePicker(DateTimePicker picker)
            {
                var host = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 32,
                    MinimumSize = new Size(310, 32),
                    Margin = new Padding(0),
                    Padding = new Padding(0, 2, 0, 2)
                };
                picker.Location = new Point(0, 2);
                picker.Size = new Size(300, 28);
                picker.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                host.Controls.Add(picker);
                return host;
            }

            /// <summary>
            /// Stacks the pick button, the size hint and the status label top to bottom. The texts
            /// wrap at 480 px.
            /// </summary>
            private static Control BuildImageRow(Action pick, Label statusLabel, string hint)
            {
                var stack = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(0, 0, 0, 4),
                    Margin = new Padding(0)
                };
                var btn = new Button { Text = "Choose image…", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 6) };
                // The delegate decides whether the web or the mobile image fields are filled.
                btn.Click += (_, _) => pick();
                var ht = new Label { Text = hint, AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new Size(480, 0), Margin = new Padding(0, 0, 0, 6) };
                statusLabel.MaximumSize = new Size(480, 0);
                statusLabel.AutoSize = true;
                statusLabel.Margin = new Padding(0, 2, 0, 8);
                stack.Controls.Add(btn);
                stack.Controls.Add(ht);
                stack.Controls.Add(statusLabel);
                return stack;
            }

            /// <summary>
            /// A cancelled file dialog keeps any earlier pick. If compression throws, the warning
            /// is shown and the earlier fields stay as they were, because they are assigned only
            /// after the helper returns.
            /// </summary>
            private void PickWebImage()
            {
                using var ofd = new OpenFileDialog
                {
                    Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp"
                };
                if (ofd.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    // The stored and displayed name comes from the helper and may differ from the
                    // chosen file's name.
                    var (bytes, name) = ImageCompressionHelper.CompressOfferWebFile(ofd.FileName);
                    _contentBase64 = Convert.ToBase64String(bytes);
                    _fileName = name;
                    _webImgLabel.Text = name;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            private void PickMobileImage()
            {
                using var ofd = new OpenFileDialog
                {
                    Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp"
                };
                if (ofd.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    // Same flow as the web pick, but it uses the mobile compression helper and
                    // fields.
                    var (bytes, name) = ImageCompressionHelper.CompressOfferMobileFile(ofd.FileName);
                    _contentBase64Mobile = Convert.ToBase64String(bytes);
                    _fileNameMobile = name;
                    _mobileImgLabel.Text = name;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            /// <summary>
            /// Builds the request body from the current controls. Title and CTA fields are trimmed;
            /// the HTML body is sent as typed. Dates use the invariant 24-hour form, so 2:30 PM in
            /// the picker gives a time part of "14:30:00".
            /// </summary>
            public Dictionary<string, object?> BuildPayload()
            {
                var dto = new Dictionary<string, object?>
                {
                    ["title"] = _title.Text.Trim(),
                    ["bodyHtml"] = _bodyHtml.Text,
                    ["ctaLabel"] = _ctaLabel.Text.Trim(),
                    ["ctaUrl"] = _ctaUrl.Text.Trim(),
                    ["showOnOpen"] = _showOnOpen.Checked,
                    ["repeatEveryVisit"] = _repeatEveryVisit.Checked,
                    ["isActive"] = _active.Checked,
                    ["startsAt"] = _startsAt.Checked ? _startsAt.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : null,
                    ["endsAt"] = _endsAt.Checked ? _endsAt.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : null
                };

                // Image keys are added only for a new pick. The fallback file name applies only if
                // the helper returned a null name.
                if (!string.IsNullOrWhiteSpace(_contentBase64))
                {
                    dto["contentBase64"] = _contentBase64;
                    dto["fileName"] = _fileName ?? "offer-web.jpg";
                }

                if (!string.IsNullOrWhiteSpace(_contentBase64Mobile))
                {
                    dto["contentBase64Mobile"] = _contentBase64Mobile;
                    dto["fileNameMobile"] = _fileNameMobile ?? "offer-mobile.jpg";
                }

                return dto;
            }

            /// <summary>
            /// Validates only when closing with OK; Cancel and the close box skip it. Setting
            /// e.Cancel keeps the dialog open, so ShowDialog has not yet returned and the user can
            /// correct the input.
            /// </summary>
            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                if (DialogResult == DialogResult.OK)
                {
                    // A title of only whitespace counts as empty.
                    if (string.IsNullOrWhiteSpace(_title.Text))
                    {
                        MessageBox.Show(this, "Title is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        e.Cancel = true;
                    }
                    else if (_startsAt.Checked && _endsAt.Checked && _endsAt.Value < _startsAt.Value)
                    {
                        MessageBox.Show(this, "Validity To must be on or after Validity From (IST).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        e.Cancel = true;
                    }
                }

                // Called in every case so that FormClosing handlers still run, and they see
                // e.Cancel.
                base.OnFormClosing(e);
            }

            /// <summary>
            /// Sets the picker from a cell value and checks it. A null, DBNull or blank value, or a
            /// string that no pattern parses, leaves the picker unchecked.
            /// </summary>
            private static void ApplyDate(DateTimePicker picker, object? value)
            {
                if (value == null || value is DBNull)
                    return;

                DateTime dt;
                // A value already typed as DateTime is used as is, without parsing.
                if (value is DateTime d)
                    dt = d;
                else
                {
                    var s = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)?.Trim();
                    if (string.IsNullOrWhiteSpace(s))
                        return;
                    // The grid shows dates as dd-MM-yyyy (hh:mm tt where the server sent a time),
                    // read day first as local time, then falls back to the current culture's rules.
                    if (!DateTime.TryParseExact(s, ["dd-MM-yyyy hh:mm tt", .. DatePickerParseFormats.Patterns], System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeLocal, out dt)
                        && !DateTime.TryParse(s, out dt))
                        return;
                }

                // Value is set before Checked, so the picker shows the parsed date when it becomes
                // active.
                picker.Value = dt;
                picker.Checked = true;
            }

            /// <summary>
            /// Returns the value of the first of the given columns that exists in the row's table,
            /// or null if none does. The value may be DBNull.
            /// </summary>
            private static object? Cell(DataRowView drv, params string[] keys)
            {
                foreach (var k in keys)
                {
                    if (drv.Row.Table.Columns.Contains(k))
                        return drv[k];
                }

                return null;
            }

            /// <summary>
            /// Missing columns and DBNull both become an empty string, and other values are
            /// trimmed.
            /// </summary>
            private static string CellStr(DataRowView drv, params string[] keys) =>
                Convert.ToString(Cell(drv, keys), System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";

            /// <summary>
            /// Accepts int and long values and otherwise parses the invariant text form, so "12"
            /// gives 12 while "12.5" or non-numeric text gives 0.
            /// </summary>
            private static int ToInt(object? o)
            {
                if (o == null || o is DBNull)
                    return 0;
                if (o is int i)
                    return i;
                if (o is long l)
                    return (int)l;
                return int.TryParse(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture), out var v) ? v : 0;
            }

            /// <summary>
            /// True only for a bool true or for the texts "1", "true", "True" and "TRUE" after
            /// trimming. Any other text, such as "yes", gives false.
            /// </summary>
            private static bool ToBool(object? o)
            {
                if (o == null || o is DBNull)
                    return false;
                if (o is bool b)
                    return b;
                var s = Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture)?.Trim();
                return s == "1" || s == "true" || s == "True" || s == "TRUE";
            }
        }
    }
}
