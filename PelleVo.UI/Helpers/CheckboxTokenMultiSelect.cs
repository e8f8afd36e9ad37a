/*
 * A compact picker control that shows the chosen codes as a single button caption and edits them
 * in a dropdown of checkboxes. SetItems normalizes the item codes and parses the initial
 * selection. The button or chevron toggles a ToolStripDropDown that holds a CheckedListBox and a
 * hint label. Selection lives in the case-insensitive _selected set. ReloadList copies that set
 * into the checkboxes, and OnItemCheck copies checkbox changes back and refreshes the caption.
 * SelectedValue reads and writes the same set as a comma-separated string.
 */
using System.Drawing;
using System.Text.Json;

namespace PelleVo.UI.Helpers;

/// <summary>Single-select style button; opens a dropdown list with checkboxes (multi-select).</summary>
public sealed class CheckboxTokenMultiSelect : UserControl
{
    /// <summary>
    /// Set while ReloadList repopulates the checkboxes, so that any ItemCheck raised during the
    /// rebuild is ignored instead of being written back into _selected.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// The right padding of 22 matches the width of the chevron label docked on the right, so the
    /// caption text never runs under the arrow.
    /// </summary>
    private readonly Button _btn = new()
    {
        Dock = DockStyle.Fill,
        FlatStyle = FlatStyle.Flat,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(8, 4, 22, 4),
        Cursor = Cursors.Hand,
        UseVisualStyleBackColor = false,
        BackColor = Color.White,
        ForeColor = Color.FromArgb(30, 40, 60),
        Text = "None",
        Font = new Font("Segoe UI", 9.25f),
    };

    private readonly Label _chevron = new()
    {
        Text = "▾",
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleCenter,
        Dock = DockStyle.Right,
        Width = 22,
        ForeColor = Color.FromArgb(80, 90, 110),
        Cursor = Cursors.Hand,
    };

    /// <summary>
    /// AutoSize is off so the dropdown keeps the fixed width and height copied from the panel in
    /// the constructor.
    /// </summary>
    private readonly ToolStripDropDown _drop = new()
    {
        AutoClose = true,
        AutoSize = false,
        Padding = Padding.Empty,
        Margin = Padding.Empty,
    };

    private readonly CheckedListBox _list = new()
    {
        Dock = DockStyle.Fill,
        CheckOnClick = true,
        IntegralHeight = false,
        BorderStyle = BorderStyle.None,
    };

    /// <summary>
    /// Holds the normalized items in display order; SelectedValue, the caption and the checkbox
    /// rows all follow this order.
    /// </summary>
    private readonly List<Item> _items = [];
    /// <summary>
    /// Holds upper-cased codes. A code with no matching item stays here but is not shown, captioned
    /// or returned by SelectedValue.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);

    public CheckboxTokenMultiSelect()
    {
        Height = 42;
        MinimumSize = new Size(220, 42);
        // A maximum width of 0 leaves the width unbounded, while height is pinned to 42 by both
        // the minimum and the maximum.
        MaximumSize = new Size(0, 42);
        Width = 360;
        BorderStyle = BorderStyle.FixedSingle;
        BackColor = Color.White;
        _btn.FlatAppearance.BorderSize = 0;

        Controls.Add(_btn);
        Controls.Add(_chevron);

        // Docked at the bottom of the dropdown panel, so the checkbox list fills the space above
        // it.
        var hint = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 36,
            Text = "Empty = do not reduce on order events. Cancelled statuses never reduce stock.",
            Padding = new Padding(8, 4, 8, 4),
            ForeColor = Color.FromArgb(80, 90, 110),
        };

        var pnl = new Panel
        {
            Size = new Size(380, 280),
            BackColor = Color.White,
            Padding = new Padding(4),
        };
        pnl.Controls.Add(_list);
        pnl.Controls.Add(hint);

        // Wraps the panel so it can be an item of the ToolStripDropDown; AutoSize is off so the
        // host keeps the panel's 380x280 size.
        var host = new ToolStripControlHost(pnl)
        {
            AutoSize = false,
            Size = pnl.Size,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        _drop.Items.Add(host);
        _drop.Width = pnl.Width;
        _drop.Height = pnl.Height;

        // The button and the chevron share one handler, so a click on either opens or closes the
        // same dropdown.
        _btn.Click += (_, _) => ToggleDrop();
        _chevron.Click += (_, _) => ToggleDrop();
        _list.ItemCheck += OnItemCheck;
    }

    /// <summary>Comma-separated codes, e.g. CONFIRMED,DELIVERED — or blank for none.</summary>
    public string SelectedValue
    {
        // Example: items A, B, C and selected {C, A, X} give "A,C", because codes come out in item
        // order and X has no item.
        get => string.Join(",", _items.Where(i => _selected.Contains(i.Code)).Select(i => i.Code));
        // The checkbox rows are not rebuilt here; they pick up the new selection the next time
        // ToggleDrop opens the dropdown.
        set
        {
            SetSelectedFromRaw(value);
            RefreshCaption();
        }
    }

    public void SetItems(IEnumerable<Item> items, string? selectedRaw)
    {
        _items.Clear();
        foreach (var i in items)
        {
            // Codes are trimmed and upper-cased, blank codes are dropped, and a blank label falls
            // back to the code.
            var code = (i.Code ?? "").Trim().ToUpperInvariant();
            if (code.Length == 0)
                continue;
            _items.Add(i with { Code = code, Label = string.IsNullOrWhiteSpace(i.Label) ? code : i.Label });
        }

        SetSelectedFromRaw(selectedRaw);
        ReloadList();
        RefreshCaption();
    }

    /// <summary>
    /// Accepts a JSON array or a delimited list. For example, ["confirmed"," delivered"] and
    /// "confirmed; delivered" both give {CONFIRMED, DELIVERED}. Null or blank input clears the
    /// selection.
    /// </summary>
    private void SetSelectedFromRaw(string? raw)
    {
        _selected.Clear();
        var trimmed = (raw ?? "").Trim();
        if (trimmed.Length == 0)
            return;

        // Text starting with "[" is tried as JSON first; if the parse throws, the same text goes
        // on to the delimiter split.
        if (trimmed.StartsWith("[", StringComparison.Ordinal))
        {
            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        // Non-string elements keep their raw JSON text, so the number 5 becomes
                        // "5".
                        var s = el.ValueKind == JsonValueKind.String ? el.GetString() : el.GetRawText();
                        s = (s ?? "").Trim().ToUpperInvariant();
                        if (s.Length > 0)
                            _selected.Add(s);
                    }

                    return;
                }
            }
            catch
            {
                // fall through to delimiter split
            }
        }

        // Comma, semicolon and pipe all separate codes, so "a|b,c" gives A, B and C.
        foreach (var part in trimmed.Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries))
        {
            var p = part.Trim().ToUpperInvariant();
            if (p.Length > 0)
                _selected.Add(p);
        }
    }

    private void ToggleDrop()
    {
        if (_drop.Visible)
        {
            _drop.Close();
            return;
        }

        // Rebuilding before Show makes the checkboxes match any selection set through
        // SelectedValue while the dropdown was closed. The dropdown opens just below the button.
        ReloadList();
        _drop.Show(_btn, new Point(0, _btn.Height));
    }

    private void RefreshCaption()
    {
        // Example: with Confirmed, Delivered and Shipped selected, the caption reads "Confirmed +2
        // more"; no match gives "None".
        var parts = _items.Where(i => _selected.Contains(i.Code)).Select(i => i.Label).ToList();
        if (parts.Count == 0)
        {
            _btn.Text = "None";
            return;
        }

        if (parts.Count == 1)
        {
            _btn.Text = parts[0];
            return;
        }

        _btn.Text = $"{parts[0]} +{parts.Count - 1} more";
    }

    private void ReloadList()
    {
        _busy = true;
        // BeginUpdate and EndUpdate hold back repainting while every row is cleared and added
        // again.
        _list.BeginUpdate();
        _list.Items.Clear();

        foreach (var it in _items)
        {
            // The suffix appears only on the dropdown row; the caption still uses the plain label.
            var lbl = it.HintNoEffect ? $"{it.Label} (no stock reduce)" : it.Label;
            _list.Items.Add(
                new TokenRow(it.Code, lbl),
                isChecked: _selected.Contains(it.Code));
        }

        _list.EndUpdate();
        _busy = false;
    }

    /// <summary>
    /// ItemCheck fires before the checkbox state changes. The index and new state are captured now,
    /// and the set is updated later through BeginInvoke.
    /// </summary>
    private void OnItemCheck(object? sender, ItemCheckEventArgs e)
    {
        if (_busy) return;

        var idx = e.Index;
        bool willCheck = e.NewValue == CheckState.Checked;
        BeginInvoke(() =>
        {
            // The row is checked again inside the deferred call because the list may have been
            // rebuilt between the event and the callback.
            if (idx < 0 || idx >= _list.Items.Count) return;
            if (_list.Items[idx] is not TokenRow row) return;
            if (willCheck)
                _selected.Add(row.Code);
            else
                _selected.Remove(row.Code);
            RefreshCaption();
        });
    }

    /// <summary>
    /// HintNoEffect only changes how the row reads in the dropdown.
    /// </summary>
    public readonly record struct Item(string Code, string Label, bool HintNoEffect = false);

    private sealed class TokenRow
    {
        public TokenRow(string code, string label)
        {
            Code = code;
            Label = label;
        }

        public string Code { get; }
        public string Label { get; }

        /// <summary>
        /// CheckedListBox shows each row by its ToString, so this supplies the visible text.
        /// </summary>
        public override string ToString() => Label;
    }
}
