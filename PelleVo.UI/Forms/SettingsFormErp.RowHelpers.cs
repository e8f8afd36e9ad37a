/*
 * Helpers for the settings form: they add label and editor pairs to two-column TableLayoutPanel
 * grids, send logo and signature button clicks to async methods, and hide an editor when its
 * checkbox is ticked. Two row-adding paths track rows differently. AddLabeledRow advances a
 * counter the caller owns, while AddBusinessRow grows the table's RowCount and records each editor
 * in _businessEditors under its key. The small option classes pair a stored value with display
 * text for list controls.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed partial class SettingsFormErp : Form
{
    /// <summary>
    /// Places the label in column 0 and the editor in column 1 at rowIdx, then advances the
    /// caller's counter so the next call lands one row lower. With no label, the editor starts in
    /// column 0 and spans both columns; spanEditor forces that span even when a label exists. For
    /// example, rowIdx 3 with a null label puts the editor at (0,3) spanning 2 columns and leaves
    /// rowIdx at 4. Table.RowCount is never touched here.
    /// </summary>
    private static void AddLabeledRow(
        TableLayoutPanel table,
        Control? label,
        Control editor,
        ref int rowIdx,
        bool spanEditor = false)
    {
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        if (label != null)
            table.Controls.Add(label, 0, rowIdx);
        table.Controls.Add(editor, label != null ? 1 : 0, rowIdx);
        if (label == null || spanEditor)
            table.SetColumnSpan(editor, 2);
        rowIdx++;
    }

    /// <summary>Settings row on a Security-style table: same layout as <see cref="AddLabeledRow"/>.</summary>
    private static void AddStandardSettingsRow(TableLayoutPanel table, ref int rowIdx, Control label, Control editor) =>
        AddLabeledRow(table, label, editor, ref rowIdx);

    /// <summary>Company profile row: a business editor, saved through /business/profile.</summary>
    private void AddProfileRow(TableLayoutPanel table, string key, string label, Control editor) =>
        AddBusinessRow(table, key, label, editor);

    /// <summary>"BillingShowPdfButton" → "Billing Show Pdf Button" (fallback row label).</summary>
    private static string SplitCamel(string key) =>
        System.Text.RegularExpressions.Regex.Replace(key, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

    /// <summary>
    /// Converts the named cell's value to text, treats a null result as empty, and trims it. The
    /// row is passed by ref but never reassigned.
    /// </summary>
    private static string CellText(string col, ref DataGridViewRow row) =>
        (Convert.ToString(row.Cells[col].Value) ?? "").Trim();

    /// <summary>
    /// The row index comes from the table's own RowCount, which is then incremented, so this path
    /// does not use a caller's counter.
    /// </summary>
    private void AddBusinessRow(TableLayoutPanel table, string key, string label, Control editor)
    {
        var rowIndex = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var lbl = new Label
        {
            Text = label,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Padding = new Padding(0, 6, 8, 0),
            Tag = key
        };
        // Both the label and the editor are tagged with the key. Assigning through the indexer
        // replaces any editor already stored under the same key.
        editor.Dock = DockStyle.Fill;
        editor.Tag = key;
        table.Controls.Add(lbl, 0, rowIndex);
        table.Controls.Add(editor, 1, rowIndex);
        _businessEditors[key] = editor;
    }

    /// <summary>
    /// Async void handler that resumes on the UI thread after the upload completes.
    /// </summary>
    private async void uploadLogo_Click(object? sender, EventArgs e)
    {
        await UploadLogoAsync().ConfigureAwait(true);
    }

    private async void clearLogo_Click(object? sender, EventArgs e)
    {
        await ClearLogoAsync().ConfigureAwait(true);
    }

    private async void uploadSignature_Click(object? sender, EventArgs e)
    {
        await UploadSignatureAsync().ConfigureAwait(true);
    }

    private async void clearSignature_Click(object? sender, EventArgs e)
    {
        await ClearSignatureAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Returns early while the search box has text, so an active search keeps the visibility it
    /// already set. Otherwise the editor and its label show only while the checkbox is unchecked.
    /// </summary>
    private void UpdateEditorVisibility(CheckBox allowCheck, Control showEditor, Control? label)
    {
        if (!string.IsNullOrWhiteSpace(_txtSearch.Text))
            return;
        var visible = !allowCheck.Checked;
        showEditor.Visible = visible;
        if (label != null)
            label.Visible = visible;
    }

    /// <summary>
    /// ToString returns Label so a list control shows the label while Value holds what gets stored.
    /// </summary>
    private sealed class SequenceScopeOption
    {
        public SequenceScopeOption(string value, string label)
        {
            Value = value;
            Label = label;
        }

        public string Value { get; }
        public string Label { get; }
        public override string ToString() => Label;
    }

    private sealed class PrinterCommandModeOption
    {
        public PrinterCommandModeOption(string value, string label) { Value = value; Label = label; }
        public string Value { get; }
        public string Label { get; }
        public override string ToString() => Label;
    }

    /// <summary>
    /// The using statement disposes the logs dialog once its modal session closes.
    /// </summary>
    private void openPrinterLogs_Click(object? sender, EventArgs e)
    {
        using var dlg = new PrinterLogsForm(_api);
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Unlike the other option classes, this one does not override ToString. Its init-only
    /// properties start as empty strings.
    /// </summary>
    private sealed class TimeZoneOption
    {
        public string Value { get; init; } = "";
        public string Label { get; init; } = "";
    }

    /// <summary>
    /// Shows Name through ToString and keeps the numeric Id for lookups.
    /// </summary>
    private sealed class InvoiceTemplateOption
    {
        public InvoiceTemplateOption(long id, string name)
        {
            Id = id;
            Name = name;
        }

        public long Id { get; }
        public string Name { get; }
        public override string ToString() => Name;
    }
}
