/*
 * Loads a sales order's print data from the API and shows it in a print preview or saves it as a
 * PDF through the shared invoice template renderer. Before each render it refreshes the
 * sales-order print keys from `/settings` into the session bootstrap settings and reads paper
 * size, title, GST flags and ship-to from them. While the renderer runs, the sales-order values
 * are copied over the matching invoice keys in that same settings dictionary. The previous values
 * are restored when the returned disposable is released, so the renderer call must stay inside its
 * `using` block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Sales Order print preview/export — reuses invoice template rendering
/// with optional GST / Ship-to sections.
/// </summary>
public static class SalesOrderPrintHelper
{
    public static async Task ShowPreviewAsync(Form owner, DorreViaApiClient api, int orderId)
    {
        // Returns null when the order id is not positive or the API call fails, and the user gets
        // a warning instead of a preview.
        var data = await LoadPrintPayloadAsync(api, orderId);
        if (data is null)
        {
            MessageBox.Show(owner, "Could not load sales order for print.", owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await PreviewPayloadAsync(owner, api, data.Value, $"Sales Order Preview #{orderId}");
    }

    /// <summary>
    /// Preview using an already-loaded sales-order payload.
    /// Applies Sales Order print settings (title, paper, GST/ship-to).
    /// </summary>
    public static async Task PreviewPayloadAsync(
        Form owner,
        DorreViaApiClient api,
        JsonElement data,
        string windowTitle)
    {
        // Settings are refreshed before anything is read from them, so values changed on the
        // server since login take effect here.
        await RefreshPrintSettingsAsync(api);
        var settings = SessionContext.Bootstrap?.Settings;
        var paper = ResolvePaperSize(settings);
        var title = ResolveTitle(settings);
        var enableGst = ReadBool(settings, "EnableGst", true);
        var enableIgst = ReadBool(settings, "EnableIgst", false);
        var ship = ReadBool(settings, "SalesOrderShowShipTo", false);

        var printer = PrinterSettingsHelper.ResolveBillPrinter(settings, paper);
        var sig = await LoadSignatureIfEnabledAsync(api);
        var logo = await InvoicePrintHelper.LoadInvoiceLogoBytesAsync(api, SessionContext.Bootstrap?.Business);

        // The aliases are pushed only after the values above are resolved and are restored when
        // the block exits, even if the preview throws.
        using (PushInvoicePrintAliases())
        {
            await InvoiceTemplatePrintHelper.ShowPreviewAsync(
                owner,
                api,
                windowTitle,
                data,
                SessionContext.Bootstrap?.Business,
                paper,
                enableGst, enableIgst,
                title,
                sig, logo,
                ship,
                printer);
        }
    }

    private static async Task<byte[]?> LoadSignatureIfEnabledAsync(DorreViaApiClient api)
    {
        // The signature is loaded only when the business flag is JSON true, a nonzero number, or
        // the string "true" in any case with surrounding spaces ignored. For example, the string
        // "1" leaves the signature off.
        if (SessionContext.Bootstrap?.Business is not { } b)
            return null;
        if (!b.TryGetPropertyInsensitive("PrintSignatureOnInvoice", out var sigEl)
            || !(sigEl.ValueKind == JsonValueKind.True
                 || (sigEl.ValueKind == JsonValueKind.Number && sigEl.GetInt32() != 0)
                 || (sigEl.ValueKind == JsonValueKind.String
                     && (sigEl.GetString() ?? "").Trim().Equals("true", StringComparison.OrdinalIgnoreCase))))
            return null;
        return await InvoicePrintHelper.LoadInvoiceSignatureBytesAsync(api);
    }

    /// <summary>
    /// Pull latest sales order print keys into bootstrap settings.
    /// </summary>
    public static async Task RefreshPrintSettingsAsync(DorreViaApiClient api)
    {
        // Any failure in the request or parsing is swallowed, and the settings loaded at login
        // stay in place.
        try
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var res = await api.GetAsync("/settings").ConfigureAwait(true);
            if (!res.Success || res.Data is not { } data
                || !data.TryGetProperty("settings", out var map)
                || map.ValueKind != JsonValueKind.Object)
                return;

            // Without a bootstrap there is nowhere to store the values, so the response is
            // dropped.
            if (SessionContext.Bootstrap is null)
                return;

            // A dictionary created here compares keys without regard to case, so later lookups
            // such as "enablegst" still match.
            SessionContext.Bootstrap.Settings ??= new(StringComparer.OrdinalIgnoreCase);
            foreach (var key in new[]
                     {
                         "SalesOrderTitle", "SalesOrderTemplateId", "SalesOrderThermalTemplateId", "SalesOrderPaperSize",
                         "SalesOrderShowWalkInPartySection", "SalesOrderShowShipTo", "SalesOrderShowBusinessGst",
                         "SalesOrderShowPrintPreviewIcon", "SalesOrderShowPdfButton", "EnableGst", "EnableIgst",
                     })
            {
                // Keys missing from the response keep their existing values, and keys outside this
                // list are never copied.
                if (!map.TryGetProperty(key, out var el))
                    continue;
                // Non-string JSON values are stored as text, so JSON true becomes "True" and 1
                // becomes "1", and `ReadBool` accepts both.
                SessionContext.Bootstrap.Settings[key] = el.ValueKind == JsonValueKind.String
                    ? (el.GetString() ?? "")
                    : (el.ToString() ?? "");
            }
        }
        catch
        {
            // Fall back to bootstrap from login.
        }
    }

    public static async Task ExportPdfAsync(Form owner, DorreViaApiClient api, int orderId)
    {
        var data = await LoadPrintPayloadAsync(api, orderId);
        if (data is null)
        {
            MessageBox.Show(owner, "Could not load sales order for PDF.", owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The default name is used when the payload has no string `invoice.InvoiceNumber`.
        var invoiceNo = "sales-order";
        if (data.Value.TryGetProperty("invoice", out var inv)
            && inv.ValueKind == JsonValueKind.Object
            && inv.TryGetProperty("InvoiceNumber", out var inEl)
            && inEl.ValueKind == JsonValueKind.String)
            invoiceNo = inEl.GetString() ?? invoiceNo;

        // Characters not allowed in file names become underscores, so "SO/12" is offered as
        // "SO_12.pdf".
        foreach (var ch in Path.GetInvalidFileNameChars())
            invoiceNo = invoiceNo.Replace(ch, '_');

        using var sfd = new SaveFileDialog
        {
            Filter = "PDF|*.pdf",
            FileName = $"{invoiceNo}.pdf",
            Title = "Save sales order PDF"
        };

        if (sfd.ShowDialog(owner) != DialogResult.OK)
            return;

        // Settings are refreshed only after the user confirms a file name, so a cancelled dialog
        // makes no settings request.
        await RefreshPrintSettingsAsync(api);
        var settings = SessionContext.Bootstrap?.Settings;
        var paper = ResolvePaperSize(settings);
        var title = ResolveTitle(settings);
        var enableGst = ReadBool(settings, "EnableGst", true);
        var enableIgst = ReadBool(settings, "EnableIgst", false);
        var ship = ReadBool(settings, "SalesOrderShowShipTo", false);
        var sig = await LoadSignatureIfEnabledAsync(api);
        var logo = await InvoicePrintHelper.LoadInvoiceLogoBytesAsync(api, SessionContext.Bootstrap?.Business);
        using (PushInvoicePrintAliases())
        {
            await InvoiceTemplatePrintHelper.ExportPdfAsync(
                owner,
                api,
                data.Value,
                SessionContext.Bootstrap?.Business,
                paper,
                "",
                enableGst, enableIgst,
                title,
                sig, logo,
                ship,
                sfd.FileName);
        }
    }

    public static async Task<JsonElement?> LoadPrintPayloadAsync(DorreViaApiClient api, int orderId)
    {
        // Ids of zero or below return null without calling the API.
        if (orderId <= 0)
            return null;

        api.SetBearerToken(SessionContext.BearerToken);
        var res = await api.GetAsync($"/sales/orders/{orderId}/print").ConfigureAwait(true);
        return res.Success && res.Data is { } data ? data : null;
    }

    /// <summary>Temporarily point Invoice print settings at Sales Order so the shared renderer uses them.</summary>
    public static IDisposable PushInvoicePrintAliases()
    {
        var settings = SessionContext.Bootstrap?.Settings;
        // With no settings dictionary there is nothing to alias, and a shared do-nothing
        // disposable is returned.
        if (settings is null)
            return NoopDisposable.Instance;

        var paper = ResolvePaperSize(settings);
        // Each invoice key takes its sales-order counterpart, or the default shown when that
        // counterpart is blank. `InvoiceShowDiscountPercent` and `BillingShowShippingCharges` read
        // their own keys, which only trims them or fills in their defaults. `BillingPaperSize`
        // gets the already resolved size, so "THERMAL" is written as "80mm".
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["InvoiceTemplateId"] = ReadSetting(settings, "SalesOrderTemplateId", "0"),
            ["InvoiceThermalTemplateId"] = ReadSetting(settings, "SalesOrderThermalTemplateId", "0"),
            ["BillingPaperSize"] = paper,
            ["InvoiceShowWalkInPartySection"] = ReadSetting(settings, "SalesOrderShowWalkInPartySection", "true"),
            ["InvoiceShowBusinessGst"] = ReadSetting(settings, "SalesOrderShowBusinessGst", "true"),
            ["InvoiceShowShipTo"] = ReadSetting(settings, "SalesOrderShowShipTo", "false"),
            ["InvoiceShowDiscountPercent"] = ReadSetting(settings, "InvoiceShowDiscountPercent", "true"),
            ["BillingShowShippingCharges"] = ReadSetting(settings, "BillingShowShippingCharges", "false"),
        };

        // A null backup marks a key that did not exist before, so restoring removes it instead of
        // leaving the alias behind.
        var backup = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in aliases)
        {
            backup[pair.Key] = settings.TryGetValue(pair.Key, out var prev) ? prev : null;
            settings[pair.Key] = pair.Value;
        }

        return new SettingsRestore(settings, backup);
    }

    /// <summary>
    /// `SalesOrderPaperSize` wins when it is not blank, then `BillingPaperSize`, then "A5". Thermal
    /// names map to "80mm" or "58mm", and any other unrecognised value also becomes "A5". For
    /// example, "thermal_58" gives "58mm" and "Letter" gives "A5".
    /// </summary>
    public static string ResolvePaperSize(IReadOnlyDictionary<string, string>? settings = null)
    {
        settings ??= SessionContext.Bootstrap?.Settings;
        var raw = ReadSetting(settings, "SalesOrderPaperSize", "");
        if (string.IsNullOrWhiteSpace(raw))
            raw = ReadSetting(settings, "BillingPaperSize", "A5");
        raw = raw.Trim();
        if (raw.Equals("THERMAL", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("THERMAL_80", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("80MM", StringComparison.OrdinalIgnoreCase))
            return "80mm";
        if (raw.Equals("THERMAL_58", StringComparison.OrdinalIgnoreCase) || raw.Equals("58MM", StringComparison.OrdinalIgnoreCase))
            return "58mm";
        if (raw.Equals("A4", StringComparison.OrdinalIgnoreCase))
            return "A4";
        return "A5";
    }

    public static string ResolveTitle(IReadOnlyDictionary<string, string>? settings = null)
    {
        settings ??= SessionContext.Bootstrap?.Settings;
        var title = ReadSetting(settings, "SalesOrderTitle", "");
        // A blank or whitespace title falls back to "SALES ORDER".
        return string.IsNullOrWhiteSpace(title) ? "SALES ORDER" : title;
    }

    public static string ReadSetting(IReadOnlyDictionary<string, string>? settings, string key, string fallback = "")
    {
        if (settings is null) return fallback;
        // Whitespace-only values count as missing, and real values are returned trimmed.
        return settings.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)
            ? v.Trim()
            : fallback;
    }

    public static bool ReadBool(IReadOnlyDictionary<string, string>? settings, string key, bool fallback)
    {
        if (settings is null || !settings.TryGetValue(key, out var v) || string.IsNullOrWhiteSpace(v))
            return fallback;
        var t = v.Trim();
        // Only true, yes and 1 (case-insensitive for the words) read as true, and false, no and 0
        // read as false. Anything else, for example "on", returns the fallback.
        if (t.Equals("true", StringComparison.OrdinalIgnoreCase) || t.Equals("yes", StringComparison.OrdinalIgnoreCase) || t == "1")
            return true;
        if (t.Equals("false", StringComparison.OrdinalIgnoreCase) || t.Equals("no", StringComparison.OrdinalIgnoreCase) || t == "0")
            return false;
        return fallback;
    }

    /// <summary>
    /// Puts back the invoice keys that `PushInvoicePrintAliases` overwrote, using the backup taken
    /// before the overwrite.
    /// </summary>
    private sealed class SettingsRestore : IDisposable
    {
        private readonly Dictionary<string, string> _settings;
        private readonly Dictionary<string, string?> _backup;
        private bool _disposed;

        public SettingsRestore(Dictionary<string, string> settings, Dictionary<string, string?> backup)
        {
            _settings = settings;
            _backup = backup;
        }

        public void Dispose()
        {
            // A second `Dispose` does nothing, so a later change to these keys is not undone by a
            // repeated restore.
            if (_disposed)
                return;
            _disposed = true;
            foreach (var pair in _backup)
            {
                if (pair.Value is null)
                    _settings.Remove(pair.Key);
                else
                    _settings[pair.Key] = pair.Value;
            }
        }
    }

    private sealed class NoopDisposable : IDisposable
    {
        public static readonly NoopDisposable Instance = new();
        public void Dispose()
        {
        }
    }
}
