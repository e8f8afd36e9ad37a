/*
 * Asks the server whether a newer Windows build should be offered, and shows an update dialog when
 * it says so. Run sends the current version, reads the response fields, and skips optional notices
 * the user already dismissed. When an optional dialog is closed without OK, Run records the
 * dismissal. Only the most recently dismissed notice key is kept, in a small JSON file under the
 * local data root.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models;
using PelleVo.UI.Dialogs;

namespace PelleVo.UI.Helpers;

public static class WindowsAppUpdateCheck
{
    private const string AppCode = "WINDOWS_APP";
    private const string DefaultUrl = "https://downloads.example/api/download/Setup.exe";

    private static string DismissPath => Path.Combine(AppPaths.LocalDataRoot, "windows-update-dismissed.json");

    /// <returns>True when mandatory update was shown (caller should stop).</returns>
    public static bool Run(DorreViaApiClient api)
    {
        // Any exception returns false, so the caller carries on as if no update were offered.
        try
        {
            // The request is awaited synchronously, which blocks the calling thread until the
            // server answers.
            var response = api.GetAsync("/app-update/check", query: new Dictionary<string, string>
            {
                ["app"] = AppCode,
                ["version"] = CurrentDisplayVersion(),
            }).GetAwaiter().GetResult();
            if (!response.Success || response.Data is not { } d)
                return false;
            // Only a JSON true counts; a missing field, false, or the string "true" all mean
            // nothing is shown.
            if (!d.TryGetProperty("show", out var show) || show.ValueKind != JsonValueKind.True)
                return false;

            var noticeKey = Str(d, "noticeKey");
            var mandatory = d.TryGetProperty("mandatory", out var mand) && mand.ValueKind == JsonValueKind.True;
            var latest = Str(d, "latestVersion");
            var title = Str(d, "title");
            var message = Str(d, "message");
            var url = Str(d, "updateUrl");
            if (string.IsNullOrWhiteSpace(url))
                url = DefaultUrl;

            // Mandatory notices ignore earlier dismissals.
            if (!mandatory && IsDismissed(noticeKey))
                return false;

            using var dlg = new WindowsAppUpdateDialog(title, message, latest, url, mandatory);
            dlg.ShowDialog();
            if (mandatory)
                return true;
            // OK leaves the notice undismissed, so it shows again on the next run. Any other
            // result records the key, and the notice is skipped until the server sends a different
            // key.
            if (dlg.DialogResult == System.Windows.Forms.DialogResult.OK)
                return false;
            MarkDismissed(noticeKey);
            return false;
        }
        catch
        {
            return false;
        }
    }

    public static string CurrentDisplayVersion()
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        if (v is null)
            return "1.0.0";
        return v.Revision > 0 ? v.ToString() : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }

    private static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    private static bool IsDismissed(string noticeKey)
    {
        // A blank key is never treated as dismissed, so such notices show whenever the server
        // asks.
        if (string.IsNullOrWhiteSpace(noticeKey))
            return false;

        try
        {
            var path = DismissPath;
            if (!File.Exists(path))
                return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("noticeKey", out var nk)
                   && nk.ValueKind == JsonValueKind.String
                   && string.Equals(nk.GetString(), noticeKey, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static void MarkDismissed(string noticeKey)
    {
        if (string.IsNullOrWhiteSpace(noticeKey))
            return;

        try
        {
            Directory.CreateDirectory(AppPaths.LocalDataRoot);
            // Writing replaces the whole file, so only the latest dismissed key is remembered.
            var json = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["noticeKey"] = noticeKey,
            });
            File.WriteAllText(DismissPath, json);
        }
        catch
        {
            // ignore
        }
    }
}
