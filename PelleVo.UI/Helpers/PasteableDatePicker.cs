/*
 * Provides two date-entry controls. PasteableDateField combines a text box, a painted calendar
 * button and, for optional fields, a checkbox that decides whether the date counts. Text is parsed
 * through DatePickerHelper.TryParsePastedValue, redisplayed as dd-MM-yyyy on leave, and exported
 * as yyyy-MM-dd. SyncEnabledState ties the checkbox to the text and button, clearing the text
 * whenever they are disabled. PasteableDateTimePicker intercepts both WM_PASTE and Ctrl+V, then
 * applies the parsed clipboard text clamped to MinDate/MaxDate.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Universal date control: dd-MM-yyyy display, Ctrl+V / Paste, calendar popup, clear.
/// </summary>
public sealed class PasteableDateField : UserControl
{
    private readonly CheckBox? _enabledCheck;
    private readonly TextBox _text;
    private readonly Button _pick;
    private readonly bool _optional;
    private readonly bool _showCheckBox;
    private ToolStripDropDown? _dropDown;
    private MonthCalendar? _calendar;

    public event EventHandler? ValueChanged;

    public PasteableDateField(bool optional = false, bool showCheckBox = true)
    {
        _optional = optional;
        // A required field never shows the checkbox, whatever showCheckBox says.
        _showCheckBox = optional && showCheckBox;
        Height = 34;
        // The extra width on optional fields leaves room for the 28-pixel checkbox column.
        Width = optional ? 176 : 148;
        MinimumSize = new Size(optional ? 160 : 140, 34);
        Margin = new Padding(0);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = _showCheckBox ? 3 : 2,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };

        var col = 0;
        if (_showCheckBox)
        {
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
            _enabledCheck = new CheckBox
            {
                Dock = DockStyle.Fill,
                Checked = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            _enabledCheck.CheckedChanged += (_, _) => SyncEnabledState();
            layout.Controls.Add(_enabledCheck, col++, 0);
        }

        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36));

        _text = new TextBox
        {
            Dock = DockStyle.Fill,
            PlaceholderText = "dd-MM-yyyy",
            Margin = new Padding(0, 2, 4, 2),
            BorderStyle = BorderStyle.FixedSingle
        };
        _text.Leave += (_, _) => NormalizeDisplay();
        _text.TextChanged += (_, _) =>
        {
            // Auto-enable optional date when user types/pastes a value.
            if (_optional && _enabledCheck != null && !_enabledCheck.Checked && _text.Text.Trim().Length > 0)
                _enabledCheck.Checked = true;
            // This fires for every text change, including Clear calls from SyncEnabledState and
            // text set by the Value setter.
            ValueChanged?.Invoke(this, EventArgs.Empty);
        };
        layout.Controls.Add(_text, col++, 0);

        _pick = new CalendarIconButton
        {
            Text = "",
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            TabStop = false,
            Tag = "DatePickerButton",
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false,
            BackColor = Color.FromArgb(245, 248, 252),
            ForeColor = Color.FromArgb(25, 45, 70),
            Cursor = Cursors.Hand
        };
        _pick.FlatAppearance.BorderSize = 1;
        _pick.FlatAppearance.BorderColor = Color.FromArgb(180, 195, 210);
        new ToolTip().SetToolTip(_pick, "Pick date from calendar");
        _pick.Click += (_, _) => ShowCalendar();
        layout.Controls.Add(_pick, col, 0);

        Controls.Add(layout);
        // The checkbox starts unchecked, so this disables the text and button from the start.
        if (_optional && _showCheckBox)
            SyncEnabledState();
    }

    public bool ShowCheckBox => _showCheckBox;

    public bool Checked
    {
        get
        {
            if (!_optional) return true;
            // An optional field without a checkbox counts as checked whenever its text is
            // non-blank.
            return _showCheckBox ? _enabledCheck?.Checked == true : _text.Text.Trim().Length > 0;
        }
        set
        {
            // With no checkbox, setting true changes nothing, while setting false clears the text.
            if (!_showCheckBox)
            {
                if (!value)
                    _text.Clear();
                return;
            }
            if (_enabledCheck == null) return;
            _enabledCheck.Checked = value;
            SyncEnabledState();
            if (!value)
                _text.Clear();
        }
    }

    public DateTime Value
    {
        // Unparseable or unchecked input silently reads as today. Use TryGetDate when the caller
        // needs to tell the difference.
        get => TryGetDate(out var d) ? d : IstTimeHelper.Today;
        set
        {
            // The box must be checked before the text is set. If SyncEnabledState saw it
            // unchecked, it would clear the new text.
            if (_enabledCheck != null) _enabledCheck.Checked = true;
            _text.Text = value.Date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
            SyncEnabledState();
        }
    }

    public string ToApiDate()
    {
        return (TryGetDate(out var d) ? d : IstTimeHelper.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public string? ToApiDateOrNull()
    {
        // Unlike ToApiDate, an unchecked or unparseable date gives null here instead of today.
        if (_optional && !Checked) return null;
        return TryGetDate(out var d) ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }

    public bool TryGetDate(out DateTime date)
    {
        date = default;
        if (_optional && !Checked) return false;
        return DatePickerHelper.TryParsePastedValue(_text.Text, out date, includeTime: false);
    }

    public void ClearDate()
    {
        _text.Clear();
        if (_enabledCheck != null) _enabledCheck.Checked = false;
        SyncEnabledState();
    }

    private void SyncEnabledState()
    {
        // Controls are enabled when there is no checkbox, or when the checkbox is ticked.
        var enabled = !_showCheckBox || _enabledCheck?.Checked == true;
        _text.Enabled = enabled;
        _pick.Enabled = enabled;
        if (!enabled)
            _text.Clear();
    }

    private void NormalizeDisplay()
    {
        if (_optional && _showCheckBox && _enabledCheck?.Checked != true)
            return;
        var raw = _text.Text.Trim();
        if (raw.Length == 0)
        {
            // Blanking the text unticks an optional field's checkbox, which in turn disables the
            // text box and button.
            if (_optional && _enabledCheck != null)
                _enabledCheck.Checked = false;
            return;
        }

        // Unparseable text stays exactly as typed.
        if (DatePickerHelper.TryParsePastedValue(raw, out var d, includeTime: false))
            _text.Text = d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
    }

    private void ShowCalendar()
    {
        // Opening the calendar implies the user wants a date, so the optional field gets enabled.
        if (_optional && _showCheckBox && _enabledCheck != null && !_enabledCheck.Checked)
            _enabledCheck.Checked = true;

        // A fresh calendar and dropdown are built on every click.
        _calendar = new MonthCalendar
        {
            MaxSelectionCount = 1,
            ShowTodayCircle = true
        };
        if (TryGetDate(out var existing))
            _calendar.SetDate(existing);
        else
            _calendar.SetDate(IstTimeHelper.Today);

        // The picked flag ensures the handler runs only once, even if DateSelected fires more than
        // once for the same popup.
        var picked = false;
        _calendar.DateSelected += (_, e) =>
        {
            if (picked) return;
            picked = true;
            Value = e.Start.Date;
            // The fields are cleared first and the dropdown is kept in a local variable, so later
            // code never touches a closed popup.
            var drop = _dropDown;
            _dropDown = null;
            _calendar = null;
            if (drop == null) return;
            // BeginInvoke defers closing and disposing until the current DateSelected handler has
            // returned.
            if (drop.IsHandleCreated)
                drop.BeginInvoke(new Action(() => { try { drop.Close(); } catch { } drop.Dispose(); }));
            else
            {
                try { drop.Close(); } catch { }
                drop.Dispose();
            }
        };

        var host = new ToolStripControlHost(_calendar)
        {
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AutoSize = true
        };

        _dropDown = new ToolStripDropDown
        {
            Padding = Padding.Empty,
            AutoClose = true
        };
        _dropDown.Items.Add(host);
        // The popup opens directly below the button's bottom-left corner.
        var screen = _pick.PointToScreen(new Point(0, _pick.Height));
        _dropDown.Show(screen);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _dropDown?.Dispose();
            _calendar?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Paints a calendar icon itself instead of using text, in grey when disabled.
    /// </summary>
    private sealed class CalendarIconButton : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(BackColor.IsEmpty ? Color.FromArgb(245, 248, 252) : BackColor);

            using var border = new Pen(FlatAppearance.BorderColor.IsEmpty ? Color.FromArgb(180, 195, 210) : FlatAppearance.BorderColor);
            g.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);

            // A missing or white ForeColor falls back to the dark default, so the icon stays
            // visible on the light background.
            var iconColor = Enabled
                ? (ForeColor.IsEmpty || ForeColor == Color.White ? Color.FromArgb(25, 45, 70) : ForeColor)
                : Color.FromArgb(160, 160, 160);

            using var pen = new Pen(iconColor, 1.5f);
            using var brush = new SolidBrush(iconColor);

            // The icon is 11–15 pixels wide and 11–14 high. For a 36×34 client area:
            // w=min(15,22)=15, h=min(14,20)=14, x=10, y=11.
            var w = Math.Min(15, Math.Max(11, ClientSize.Width - 14));
            var h = Math.Min(14, Math.Max(11, ClientSize.Height - 14));
            var x = (ClientSize.Width - w) / 2;
            var y = (ClientSize.Height - h) / 2 + 1;

            g.DrawRectangle(pen, x, y, w, h - 1);
            g.DrawLine(pen, x, y + 4, x + w, y + 4);
            g.DrawLine(pen, x + 3, y - 1, x + 3, y + 2);
            g.DrawLine(pen, x + w - 3, y - 1, x + w - 3, y + 2);

            // These are five 2×2 day dots: three in the first row and two in the second.
            g.FillRectangle(brush, x + 3, y + 6, 2, 2);
            g.FillRectangle(brush, x + 7, y + 6, 2, 2);
            g.FillRectangle(brush, x + 11, y + 6, 2, 2);
            g.FillRectangle(brush, x + 3, y + 10, 2, 2);
            g.FillRectangle(brush, x + 7, y + 10, 2, 2);
        }
    }

}

/// <summary>
/// DateTimePicker that accepts Ctrl+V / Paste (DMY, ISO, mixed separators).
/// </summary>
internal sealed class PasteableDateTimePicker : DateTimePicker
{
    /// <summary>
    /// 0x0302 is the Win32 WM_PASTE message, which is sent for paste commands such as the context
    /// menu.
    /// </summary>
    private const int WmPaste = 0x0302;

    protected override void WndProc(ref Message m)
    {
        // If the clipboard text does not parse, normal paste handling continues.
        if (m.Msg == WmPaste && TryApplyClipboardText())
            return;
        base.WndProc(ref m);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The control may handle Ctrl+V itself, so it is intercepted here as well as through
        // WM_PASTE.
        if (e.Control && e.KeyCode == Keys.V && TryApplyClipboardText())
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private bool TryApplyClipboardText()
    {
        if (!Clipboard.ContainsText())
            return false;
        if (!DatePickerHelper.TryParsePastedValue(Clipboard.GetText(), out var dt, PreserveTimeOfDay()))
            return false;

        ApplyValue(dt);
        return true;
    }

    private bool PreserveTimeOfDay()
    {
        // Time of day is kept only for custom formats containing H or h (for example "dd-MM-yyyy
        // HH:mm"). Otherwise the pasted value is truncated to its date.
        return Format == DateTimePickerFormat.Custom
            && !string.IsNullOrEmpty(CustomFormat)
            && CustomFormat.Contains('H', StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyValue(DateTime dt)
    {
        // A pasted value ticks an unchecked checkbox, so the date takes effect.
        if (ShowCheckBox && !Checked)
            Checked = true;

        var value = PreserveTimeOfDay() ? dt : dt.Date;
        // Setting DateTimePicker.Value outside MinDate..MaxDate throws, so the value is clamped
        // first.
        if (value < MinDate)
            value = MinDate;
        else if (value > MaxDate)
            value = MaxDate;

        Value = value;
    }
}
