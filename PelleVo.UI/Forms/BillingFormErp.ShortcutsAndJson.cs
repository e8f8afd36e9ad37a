/*
 * Provides the billing screen's keyboard shortcuts, a dialog for adding custom bill columns, and
 * lenient readers for JSON values and grid cells. Keys take two paths. ProcessCmdKey catches Ctrl
 * and Alt combinations before the focused control sees them. BillingFormErp_KeyDown handles
 * double-tap Ctrl, sale-type switching, save and F2, then passes unmodified function keys to
 * TryBillingShortcut. That method goes through InvokeShortcut, so a hidden or disabled toolbar
 * button also disables its key. The JSON helpers accept a number or a numeric string and return a
 * fallback for anything else. The party lookups call /masters/{entity} with the session's bearer
 * token.
 */
using System.Data;
using System.Drawing.Printing;
using System.Text.Json;
using System.Windows.Forms;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Controls;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed partial class BillingFormErp : Form, IAppBarShortcutsProvider
{
  /// <summary>
  /// Shows a modal picker of catalog columns not yet shown on the grid, and gives Power and Super
  /// users a name box to create a new one. The dialog blocks until closed, and the saving work runs
  /// inside the OK handler while the dialog is open. The method then returns an already completed
  /// task, and the grid is refreshed only when the dialog ends with OK.
  /// </summary>
  private Task PromptAddCustomColumnAsync()
  {
    var available = BillingCustomColumns.All.Where(c => !BillingCustomColumns.IsShown(c.Id)).ToList();
    var canCreate = SessionContext.IsPowerUser || SessionContext.IsSuperUser;
    // With nothing left to pick and no right to create a column, the dialog would be useless, so
    // only a notice is shown.
    if (available.Count == 0 && !canCreate)
    {
      MessageBox.Show(this, "No more columns in the catalog. Ask a Power user to add headers under Admin → Billing columns.", "Add column", MessageBoxButtons.OK, MessageBoxIcon.Information);
      return Task.CompletedTask;
    }

    using var dlg = new Form
    {
      Text = "Add bill column",
      FormBorderStyle = FormBorderStyle.FixedDialog,
      StartPosition = FormStartPosition.CenterParent,
      MinimizeBox = false,
      MaximizeBox = false,
      ShowInTaskbar = false,
      AutoScaleMode = AutoScaleMode.Font,
      ClientSize = new Size(440, canCreate ? 440 : 380)
    };
    var root = new TableLayoutPanel
    {
      Dock = DockStyle.Fill,
      ColumnCount = 1,
      RowCount = canCreate ? 5 : 4,
      Padding = new Padding(18, 16, 18, 14)
    };
    root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
    root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    // The list takes all remaining height, and the extra 60 pixels of ClientSize for creators go
    // to the create panel.
    root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
    if (canCreate)
      root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

    var intro = new Label
    {
      AutoSize = true,
      MaximumSize = new Size(400, 0),
      Margin = new Padding(0, 0, 0, 10),
      Text = canCreate
        ? "Tick existing columns to show on the bill, or type a new column name below."
        : "Tick one or more columns to show on every user’s billing grid for this business."
    };
    var listLabel = new Label
    {
      AutoSize = true,
      Margin = new Padding(0, 0, 0, 6),
      Text = available.Count > 0 ? "Available columns" : "Available columns (none left — create a new one below)"
    };
    var list = new CheckedListBox
    {
      Dock = DockStyle.Fill,
      CheckOnClick = true,
      IntegralHeight = false,
      BorderStyle = BorderStyle.FixedSingle,
      Margin = new Padding(0, 0, 0, 12),
      HorizontalScrollbar = false
    };
    foreach (var col in available)
      list.Items.Add(col, false);

    TextBox? nameBox = null;
    Control? createPanel = null;
    if (canCreate)
    {
      var panel = new TableLayoutPanel
      {
        Dock = DockStyle.Top,
        AutoSize = true,
        ColumnCount = 1,
        RowCount = 2,
        Margin = new Padding(0, 0, 0, 8)
      };
      panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      var newLabel = new Label
      {
        AutoSize = true,
        Margin = new Padding(0, 0, 0, 4),
        Text = "New column name (Power user)"
      };
      nameBox = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0), PlaceholderText = "e.g. Batch no., Colour, Notes", MaxLength = 40 };
      panel.Controls.Add(newLabel, 0, 0);
      panel.Controls.Add(nameBox, 0, 1);
      createPanel = panel;
    }

    // DialogResult.None keeps a click on OK from closing the dialog, and the handler sets the
    // result only after validation and the server call succeed.
    var ok = new Button { Text = "OK", DialogResult = DialogResult.None, Width = MasterPageSize, Height = 34, Margin = new Padding(8, 0, 0, 0), AutoSize = false };
    var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = MasterPageSize, Height = 34, Margin = new Padding(0), AutoSize = false };
    var buttonRow = new FlowLayoutPanel
    {
      Dock = DockStyle.Fill,
      FlowDirection = FlowDirection.RightToLeft,
      WrapContents = false,
      AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink,
      Padding = new Padding(0, 10, 0, 2),
      Margin = new Padding(0)
    };
    // In a right-to-left flow the first control added sits at the far right, so Cancel ends up
    // right of OK.
    buttonRow.Controls.Add(cancel);
    buttonRow.Controls.Add(ok);

    // The row counter places the create panel in row 3 only when it exists, so the buttons land in
    // row 3 or 4 to match RowCount.
    var row = 0;
    root.Controls.Add(intro, 0, row++);
    root.Controls.Add(listLabel, 0, row++);
    root.Controls.Add(list, 0, row++);
    if (createPanel != null)
      root.Controls.Add(createPanel, 0, row++);
    root.Controls.Add(buttonRow, 0, row);
    dlg.Controls.Add(root);
    dlg.CancelButton = cancel;
    // The theme is applied after every control is added so that all of them are styled.
    ThemeEngine.ApplyTheme(dlg, SessionContext.CurrentTheme);
    ok.Click += async (_, _) =>
    {
      // A typed name takes precedence: when one is entered, only that column is created, and any
      // ticked items are ignored on that click.
      var newName = nameBox?.Text.Trim() ?? "";
      if (newName.Length > 0)
      {
      // AddAsync returns an error message or null, and on error the dialog stays open so the name
      // can be corrected.
      var err = await BillingCustomColumns.AddAsync(_api, newName).ConfigureAwait(true);
        if (err != null)
        {
          MessageBox.Show(dlg, err, "Add column", MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return;
        }

        dlg.DialogResult = DialogResult.OK;
        return;
      }

      if (list.CheckedItems.Count == 0)
      {
        MessageBox.Show(dlg, canCreate ? "Enter a column name or select an existing one." : "Select one or more columns from the list.", "Add column", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }

      // ConfigureAwait(true) resumes on the UI thread, which the following assignment to the
      // dialog needs.
      await BillingCustomColumns.ShowOnGridAsync(_api, list.CheckedItems.Cast<BillingCustomColumn>().Select(c => c.Id)).ConfigureAwait(true);
      dlg.DialogResult = DialogResult.OK;
    };

    if (dlg.ShowDialog(this) == DialogResult.OK)
      ApplyCustomColumnsToGrid();
    return Task.CompletedTask;
  }

  /// <summary>
  /// Consumes Alt presses while bill-only products are allowed outside order mode, and starts a
  /// bill-only product on a double press. Each key-down sets a flag so that its matching key-up is
  /// also swallowed. Auto-repeat downs are consumed without timing, so holding Alt never counts as
  /// a second press.
  /// </summary>
  private bool TryConsumeDoubleAltForBillOnlyProduct(bool keyUp, bool repeat)
  {
    if (!_allowBillOnlyProducts || _orderMode)
      return false;
    if (keyUp)
    {
      if (!_swallowAltKeyUp)
        return false;
      _swallowAltKeyUp = false;
      return true;
    }

    _swallowAltKeyUp = true;
    if (repeat)
      return true;

    var now = Environment.TickCount64;
    // Environment.TickCount64 counts milliseconds. For example, presses at 10,000 and 10,400 give
    // a delta of 400, which is within 600 and triggers. Resetting to 0 afterwards makes the next
    // delta the whole tick count, so a third press does not fire again.
    var delta = now - _lastAltTick;
    _lastAltTick = now;
    if (delta > 0 && delta <= 600)
    {
      BeginBillOnlyProduct();
      _lastAltTick = 0;
    }

    return true;
  }

  /// <summary>
  /// Runs before the focused grid or text box receives the key, so these combinations work anywhere
  /// on the form. Returning true stops further handling.
  /// </summary>
  protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
  {
    // Alt+W is consumed only when the WhatsApp button is visible and enabled; otherwise it falls
    // through to the base handling.
    if (keyData == (Keys.W | Keys.Alt) &&
        InvokeShortcut(_btnWhatsapp, () => TogglePendingAction(BillingPendingAction.Whatsapp)))
      return true;
    if (keyData == (Keys.F | Keys.Control))
    {
      FocusItemSearch();
      return true;
    }

    if (keyData == (Keys.P | Keys.Control))
    {
      OpenSpecialPriceDropdownForCurrentRow();
      return true;
    }
    if (keyData == (Keys.H | Keys.Control))
    {
      SetPaymentSidebarVisible(false);
      return true;
    }

    if (keyData == (Keys.O | Keys.Control))
    {
      SetPaymentSidebarVisible(true);
      return true;
    }
    if (keyData == (Keys.Up | Keys.Control))
    {
      ScrollProductSection(-1);
      return true;
    }

    if (keyData == (Keys.Down | Keys.Control))
    {
      ScrollProductSection(1);
      return true;
    }

    return base.ProcessCmdKey(ref msg, keyData);
  }

  private void BillingFormErp_KeyDown(object? sender, KeyEventArgs e)
  {
    // Delete pressed in the focused grid is left entirely to the grid.
    if (e.KeyCode == Keys.Delete && _grid.Focused)
      return;

    // Two Ctrl presses within 450 ms move focus to item search, for example presses at t and t+300
    // ms. The timestamp is updated on every press, so each press can start a new pair.
    if (e.KeyCode == Keys.ControlKey)
    {
      var nowUtc = DateTime.UtcNow;
      if ((nowUtc - _lastCtrlPressUtc).TotalMilliseconds <= 450)
        _txtItemSearch.Focus();
      _lastCtrlPressUtc = nowUtc;
      return;
    }

    // Ctrl+1 and Ctrl+2 select the sale type by its display string.
    if (e.Control && e.KeyCode == Keys.D1)
    {
      _cmbSaleType.SelectedItem = "Customer";
      e.Handled = true;
      return;
    }

    if (e.Control && e.KeyCode == Keys.D2)
    {
      _cmbSaleType.SelectedItem = "Dealer";
      e.Handled = true;
      return;
    }

    if (e.Control && e.KeyCode == Keys.S)
    {
      // The save runs fire-and-forget, and SuppressKeyPress keeps the S from reaching the focused
      // control.
      e.Handled = true;
      e.SuppressKeyPress = true;
      _ = ExecuteSaveActionAsync();
    }
    if (e.KeyCode == Keys.F2)
    {
      BeginEditQtyForCurrentRow();
      e.Handled = true;
      return;
    }

    // Any modifier stops here, so only bare function keys reach the toolbar shortcuts.
    if (e.Control || e.Alt || e.Shift)
      return;

    if (TryBillingShortcut(e.KeyCode))
    {
      e.Handled = true;
      e.SuppressKeyPress = true;
    }
  }

  /// <summary>Key-down function-key shortcuts of the billing screen.</summary>
  private bool TryBillingShortcut(Keys key)
  {
    // F2 is handled earlier in the key-down handler, so it has no case here. F12 reports the key
    // as handled even when the discount box is hidden or disabled and nothing happens.
    switch (key)
    {
      case Keys.F1: return InvokeShortcut(_btnPreview, () => TogglePendingAction(BillingPendingAction.Preview));
      case Keys.F3: return InvokeShortcut(_btnPdf, () => TogglePendingAction(BillingPendingAction.Pdf));
      case Keys.F4: return InvokeShortcut(_btnPrint, () => _ = SavePrintAndStartNewBillAsync());
      case Keys.F5: return InvokeShortcut(_btnSms, () => TogglePendingAction(BillingPendingAction.Sms));
      case Keys.F6: return InvokeShortcut(_btnNewBill, AddNewBillTab);
      case Keys.F7: return InvokeShortcut(_btnCloseBillTab, CloseCurrentBillTab);
      case Keys.F8: return InvokeShortcut(_btnBillHold, HoldCurrentBill);
      case Keys.F9: return InvokeShortcut(_btnRecall, RecallHeldBill);
      case Keys.F10: return InvokeShortcut(_btnFocusParty, FocusPartyDropdown);
      case Keys.F11: return InvokeShortcut(_btnSave, () => _ = ExecuteSaveActionAsync());
      case Keys.F12: FocusAmountBox(_numDiscount); return true;
      default: return false;
    }
  }

  /// <summary>
  /// Focuses the party combo for the current mode, falling back to the other combo when that one is
  /// hidden. The drop-down is opened through BeginInvoke, after the focus change has been
  /// processed, and only if the combo is still alive and focused.
  /// </summary>
  private void FocusPartyDropdown()
  {
    var combo = IsDealerMode() ? _cmbDealer : _cmbCustomer;
    if (!combo.Visible)
      combo = IsDealerMode() ? _cmbCustomer : _cmbDealer;
    combo.Focus();
    combo.SelectAll();
    BeginInvoke(() =>
    {
      if (!combo.IsDisposed && combo.Focused)
        combo.DroppedDown = true;
    });
  }

  /// <summary>Focus an amount box and select its text so the amount can be typed over.</summary>
  private static void FocusAmountBox(NumericUpDown box)
  {
    if (!box.Visible || !box.Enabled)
      return;
    box.Focus();
    box.Select(0, box.Text.Length);
  }

  /// <summary>
  /// Ties each shortcut to its button's state. Returning false lets the key continue through normal
  /// handling.
  /// </summary>
  private static bool InvokeShortcut(BillingShortcutButton button, Action action)
  {
    if (!button.Visible || !button.Enabled)
      return false;
    action();
    return true;
  }

  private void BeginEditQtyForCurrentRow()
  {
    // With the image catalog showing, F2 edits the last catalog quantity tile instead of a grid
    // cell.
    if (_showProductImages && _categoryCatalog.Visible)
    {
      _categoryCatalog.FocusQuantityEditor(_lastCatalogQtyTile);
      return;
    }

    if (_grid.CurrentRow == null || _grid.CurrentRow.IsNewRow)
      return;
    // Rows with a positive combo pack id are skipped, as is a grid whose quantity column is
    // missing or hidden. BeginEdit then selects the whole value so it can be typed over.
    if (RowComboPackId(_grid.CurrentRow) > 0)
      return;
    if (!_grid.Columns.Contains(ColQty) || !_grid.Columns[ColQty]!.Visible)
      return;
    var qtyCol = _grid.Columns[ColQty]!;
    var rowIndex = _grid.CurrentRow.Index;
    _grid.CurrentCell = _grid.Rows[rowIndex].Cells[qtyCol.Index];
    _grid.BeginEdit(selectAll: true);
  }

  /// <summary>
  /// Reads a number, or a string parsed with the invariant culture, returning 0 for anything else.
  /// For example, "1,250.50" gives 1250.50, because NumberStyles.Any allows the thousands
  /// separator.
  /// </summary>
  private static decimal ScalarNumber(JsonElement el)
  {
    if (el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out var d))
      return d;
    if (el.ValueKind == JsonValueKind.String && decimal.TryParse(el.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p))
      return p;
    return 0m;
  }

  /// <summary>
  /// Tries the current culture first with thousands separators disallowed, then the invariant
  /// culture with them allowed. In a culture that uses a comma as the decimal mark, "12,5" gives
  /// 12.5. "1,250.50" fails the first pass and gives 1250.50 in the second. Unparseable text gives
  /// 0.
  /// </summary>
  private static decimal DecimalCell(object? v)
  {
    var s = Convert.ToString(v) ?? "";
    if (decimal.TryParse(s, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out var d))
      return d;
    if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d))
      return d;
    return 0m;
  }

  /// <summary>
  /// A missing or null property gives the fallback, and a string is returned as is. Other kinds
  /// return their JSON text, so the number 42 becomes "42".
  /// </summary>
  private static string JsonString(JsonElement element, string name, string fallback)
  {
    if (!element.TryGetProperty(name, out var v))
      return fallback;
    return v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? fallback : v.ToString();
  }

  /// <summary>
  /// A fractional number such as 3.5 fails TryGetInt32 and returns the fallback. Numeric strings
  /// such as "1,000" parse with the invariant culture to 1000.
  /// </summary>
  private static int JsonInt(JsonElement el, int fallback = 0)
  {
    if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i))
      return i;
    if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out i))
      return i;
    return fallback;
  }

  /// <summary>
  /// Numbers keep their raw JSON text, so 12.50 stays "12.50" rather than being reformatted.
  /// Strings are trimmed.
  /// </summary>
  private static string JsonNumberText(JsonElement el, string fallback)
  {
    if (el.ValueKind == JsonValueKind.Number)
      return el.GetRawText();
    if (el.ValueKind == JsonValueKind.String)
      return (el.GetString() ?? fallback).Trim();
    return fallback;
  }

  /// <summary>
  /// Accepts JSON true and false, integers (non-zero is true), and the strings "true", "false",
  /// "1", "0", "yes" and "no", ignoring case. Anything else, such as "Y", returns the fallback.
  /// </summary>
  private static bool JsonBool(JsonElement el, bool fallback)
  {
    if (el.ValueKind == JsonValueKind.True)
      return true;
    if (el.ValueKind == JsonValueKind.False)
      return false;
    if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var i))
      return i != 0;
    if (el.ValueKind == JsonValueKind.String)
    {
      var s = (el.GetString() ?? "").Trim();
      if (bool.TryParse(s, out var b))
        return b;
      if (int.TryParse(s, out var n))
        return n != 0;
      if (string.Equals(s, "yes", StringComparison.OrdinalIgnoreCase))
        return true;
      if (string.Equals(s, "no", StringComparison.OrdinalIgnoreCase))
        return false;
    }

    return fallback;
  }

  private static decimal JsonDecimal(JsonElement el, decimal fallback)
  {
    if (el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out var d))
      return d;
    if (el.ValueKind == JsonValueKind.String && decimal.TryParse(el.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p))
      return p;
    return fallback;
  }

  /// <summary>
  /// Tries the exact key first and then a case-insensitive scan of every property. A value that is
  /// not an object returns the fallback.
  /// </summary>
  private static bool ReadBoolSetting(JsonElement settings, string key, bool fallback)
  {
    if (settings.ValueKind != JsonValueKind.Object)
      return fallback;
    if (settings.TryGetProperty(key, out var el))
      return JsonBool(el, fallback);
    foreach (var property in settings.EnumerateObject())
    {
      if (string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))
        return JsonBool(property.Value, fallback);
    }

    return fallback;
  }

  /// <summary>
  /// Matches the key with exact case only and returns null when the value is not a string.
  /// </summary>
  private static string? ReadStringSetting(JsonElement settings, string key)
  {
    if (!settings.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
      return null;
    return value.GetString();
  }

  /// <summary>
  /// Requests the first page of up to 20 matches and returns the first active row with a positive
  /// id. It returns null when the call fails or the response has no items array. A missing or
  /// unreadable IsActive counts as active because the fallback is true.
  /// </summary>
  private async Task<PartyItem?> FindPartyBySearchAsync(bool isDealer, string searchText)
  {
    var entity = isDealer ? "dealers" : "customers";
    var q = new Dictionary<string, string>
    {
      ["page"] = "1",
      ["pageSize"] = "20",
      ["search"] = searchText.Trim()
    };
    // The bearer token is read from the session on every call.
    _api.SetBearerToken(SessionContext.BearerToken);
    var res = await _api.GetAsync($"/masters/{entity}", query: q).ConfigureAwait(true);
    if (!res.Success || res.Data is not { } data || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
      return null;

    foreach (var row in items.EnumerateArray())
    {
      if (row.TryGetProperty("IsActive", out var activeEl) && !JsonBool(activeEl, true))
        continue;
      // Dealer and customer rows use different property names, and each uses its own party display
      // order.
      if (isDealer)
      {
        var id = row.TryGetProperty("DealerId", out var idEl) ? JsonInt(idEl, 0) : 0;
        if (id <= 0)
          continue;
        return new PartyItem(
          id,
          row.TryGetProperty("DealerCode", out var code) ? code.GetString() ?? "" : "",
          row.TryGetProperty("DealerName", out var name) ? name.GetString() ?? "" : "",
          row.TryGetProperty("Mobile", out var mob) ? mob.GetString() ?? "" : "",
          _dealerPartyDisplayOrder);
      }
      var customerId = row.TryGetProperty("CustomerId", out var customerIdEl) ? JsonInt(customerIdEl, 0) : 0;
      if (customerId <= 0)
        continue;
      return new PartyItem(
        customerId,
        row.TryGetProperty("CustomerCode", out var customerCode) ? customerCode.GetString() ?? "" : "",
        row.TryGetProperty("CustomerName", out var customerName) ? customerName.GetString() ?? "" : "",
        row.TryGetProperty("Mobile", out var customerMob) ? customerMob.GetString() ?? "" : "",
        _customerPartyDisplayOrder);
    }

    return null;
  }

  /// <summary>
  /// Asks the server for a preview of the next party code. It returns an empty string on any
  /// failure, including a thrown exception, so callers never see an error.
  /// </summary>
  private async Task<string> GetPreviewPartyCodeAsync(string entity)
  {
    try
    {
      _api.SetBearerToken(SessionContext.BearerToken);
      var res = await _api.GetAsync($"/masters/{entity}", query: new Dictionary<string, string> { ["previewCode"] = "1" }).ConfigureAwait(true);
      if (!res.Success || res.Data is not { } data || !data.TryGetProperty("code", out var codeEl) || codeEl.ValueKind != JsonValueKind.String)
        return "";
      return codeEl.GetString() ?? "";
    }
    catch
    {
      return "";
    }
  }

  /// <summary>
  /// Differs from JsonDecimal in taking a key: a missing key or a non-numeric value gives 0.
  /// </summary>
  private static decimal ReadDecimalSetting(JsonElement settings, string key)
  {
    if (!settings.TryGetProperty(key, out var value))
      return 0;
    if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var n))
      return n;
    if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out n))
      return n;
    return 0;
  }

  /// <summary>
  /// Uses the fee of the selected payment-mode item. Otherwise it matches the displayed text, or
  /// "Cash" when nothing is selected, against _paymentModes by name, ignoring case. Negative fees
  /// are clamped to 0.
  /// </summary>
  private decimal CurrentPaymentChargePercent()
  {
    if (_cmbPay.SelectedItem is PaymentModeItem m)
      return Math.Max(0, m.FeePercent);
    var mode = _cmbPay.SelectedItem?.ToString() ?? "Cash";
    var fallback = _paymentModes.FirstOrDefault(x => string.Equals(x.Name, mode, StringComparison.OrdinalIgnoreCase));
    return fallback != null ? Math.Max(0, fallback.FeePercent) : 0;
  }

  /// <summary>
  /// Selects the first item whose name matches, ignoring case. If none matches, the name is written
  /// into the combo text. Blank names are ignored.
  /// </summary>
  private void SelectPaymentModeByName(string modeName)
  {
    if (string.IsNullOrWhiteSpace(modeName))
      return;
    for (var i = 0; i < _cmbPay.Items.Count; i++)
    {
      if (_cmbPay.Items[i] is PaymentModeItem pm && string.Equals(pm.Name, modeName, StringComparison.OrdinalIgnoreCase))
      {
        _cmbPay.SelectedIndex = i;
        return;
      }
    }

    _cmbPay.Text = modeName;
  }

  /// <summary>
  /// Hyphens and commas both separate tokens, unknown tokens are dropped and duplicates removed,
  /// and Name is always included. "mobile-code" gives Mobile, Code, Name, while an empty or
  /// unrecognised string gives Code, Name.
  /// </summary>
  private static string[] ParsePartyDisplayOrder(string? raw)
  {
    var parts = (raw ?? string.Empty)
      .Replace("-", ",")
      .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .Select(NormalizeDisplayToken)
      .Where(x => x.Length > 0)
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToList();
    if (parts.Count == 0)
      return new[] { "Code", "Name" };
    if (!parts.Contains("Name", StringComparer.OrdinalIgnoreCase))
      parts.Add("Name");
    return parts.ToArray();
  }

  /// <summary>
  /// Maps accepted spellings to their canonical token. Anything else becomes an empty string, which
  /// the caller filters out.
  /// </summary>
  private static string NormalizeDisplayToken(string token)
  {
    if (token.Equals("name", StringComparison.OrdinalIgnoreCase))
      return "Name";
    if (token.Equals("code", StringComparison.OrdinalIgnoreCase))
      return "Code";
    if (token.Equals("mobile", StringComparison.OrdinalIgnoreCase) ||
        token.Equals("mobilenumber", StringComparison.OrdinalIgnoreCase) ||
        token.Equals("mobile number", StringComparison.OrdinalIgnoreCase))
      return "Mobile";
    return string.Empty;
  }
}
