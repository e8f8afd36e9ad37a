/*
 * Moves receipt images between local files and the server's stock-invoices media routes, and shows
 * them to the user. UploadFileAsync compresses a file to JPEG bytes, posts them as base64 and
 * returns the server's relative path for the caller to store. DownloadBytesAsync and DeleteAsync
 * branch on IsServerPath: server-style paths go to the API, and anything else is resolved as a
 * local file through ResolveLegacyLocalPath. ShowOrSaveAsync downloads the bytes, then saves them,
 * opens them with the shell, or shows them in a preview form. Each API call first copies the
 * bearer token from SessionContext onto the client.
 */
using System.Diagnostics;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Theming;
using System.Text.Json;
namespace PelleVo.UI.Helpers;

/// <summary>Today-sales receipt images: upload to server/media/stock-invoices, store relative path, download/preview.</summary>
public static class StockInvoiceMediaHelper
{
    public const string UploadRoute = "/media/stock-invoices";
    public const string DeleteRoute = "/media/stock-invoices/delete";

    public static bool IsServerPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var p = path.Trim().Replace('\\', '/');
        // After backslashes become slashes, any path containing "/stock-invoices/" counts as
        // server-stored, case-insensitively, so a rooted local path with that folder segment is
        // also sent to the server.
        return p.Contains("/stock-invoices/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Upload compressed bytes; returns relative path on success.</summary>
    public static async Task<(bool Success, string RelativePath, string Message)> UploadFileAsync(
        DorreViaApiClient api,
        string localFilePath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(localFilePath) || !File.Exists(localFilePath))
            return (false, "", "File not found.");

        byte[] raw;
        string dataUrl;
        try
        {
            (raw, dataUrl) = ImageCompressionHelper.CompressDocumentFile(localFilePath);
        }
        catch (Exception ex)
        {
            return (false, "", ex.Message);
        }

        // The limits apply to the compressed bytes: 8 * 1024 * 1024 = 8,388,608 bytes, measured
        // before base64 encoding, which grows the payload by about a third.
        if (raw.Length == 0)
            return (false, "", "File is empty.");
        if (raw.Length > 8 * 1024 * 1024)
            return (false, "", "Image is too large (max 8 MB).");

        // The token is taken from SessionContext right before the request, so the call uses the
        // current session's token.
        api.SetBearerToken(SessionContext.BearerToken);
        var b64 = Convert.ToBase64String(raw);
        PelleVo.Models.Api.ApiResponseDto resp;
        try
        {
            // CompressDocumentFile always encodes JPEG; its second value is a file name, not a type.
            resp = await api.PostJsonAsync(UploadRoute, new { base64 = b64, mimeType = "image/jpeg" }, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "", ex.Message);
        }

        // When the response fails or has no data, the server's message is returned if present,
        // otherwise "Upload failed.".
        if (!resp.Success || resp.Data == null)
            return (false, "", string.IsNullOrWhiteSpace(resp.Message) ? "Upload failed." : resp.Message);

        // Success needs a non-empty string "path" property in the response data; any other shape
        // is reported as a failure even though the server answered successfully.
        if (resp.Data.Value.TryGetProperty("path", out var pe) && pe.ValueKind == JsonValueKind.String)
        {
            var p = pe.GetString()?.Trim() ?? "";
            if (p.Length > 0)
                return (true, p, resp.Message ?? "OK");
        }

        return (false, "", "Upload succeeded but server did not return a path.");
    }

    /// <summary>Load bytes from server (new paths) or local legacy path (old file:///… values).</summary>
    public static async Task<byte[]?> DownloadBytesAsync(
        DorreViaApiClient api,
        string? storedPath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(storedPath))
            return null;

        if (IsServerPath(storedPath))
        {
            api.SetBearerToken(SessionContext.BearerToken);
            // The trimmed stored path is passed as the "path" parameter on the upload route;
            // exceptions from this request reach the caller, and ShowOrSaveAsync catches them.
            return await api.GetBinaryAsync(UploadRoute, ct, new Dictionary<string, string>
            {
                ["path"] = storedPath.Trim()
            }).ConfigureAwait(false);
        }

        // A non-server value returns null when the resolved local file does not exist.
        var local = ResolveLegacyLocalPath(storedPath);
        if (local == null || !File.Exists(local))
            return null;
        return await File.ReadAllBytesAsync(local, ct).ConfigureAwait(false);
    }

    public static async Task DeleteAsync(DorreViaApiClient api, string? storedPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(storedPath))
            return;
        if (IsServerPath(storedPath))
        {
            api.SetBearerToken(SessionContext.BearerToken);
            try
            {
                // Exceptions are swallowed and the response is not checked, so a failed server
                // delete is silently ignored.
                await api.PostJsonAsync(DeleteRoute, new { path = storedPath.Trim() }, ct).ConfigureAwait(false);
            }
            catch
            {
                // best-effort cleanup on server replace/delete
            }

            return;
        }

        try
        {
            var local = ResolveLegacyLocalPath(storedPath);
            if (local != null && File.Exists(local))
                File.Delete(local);
        }
        catch
        {
            // ignore legacy cleanup
        }
    }

    /// <summary>
    /// Rooted paths are returned unchanged. A relative path is tried first under the local
    /// application-data folder, then under the app base directory. If neither file exists, the
    /// base-directory path is returned anyway, so callers must check that it exists; for example,
    /// "inv/a.jpg" with no file found gives BaseDirectory/inv/a.jpg.
    /// </summary>
    public static string? ResolveLegacyLocalPath(string? relativeOrFullPath)
    {
        if (string.IsNullOrWhiteSpace(relativeOrFullPath))
            return null;
        var p = relativeOrFullPath.Trim();
        if (Path.IsPathRooted(p))
            return p;
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRANIA ERP Pro", p),
            Path.Combine(AppContext.BaseDirectory, p)
        };
        foreach (var c in candidates)
        {
            if (File.Exists(c))
                return c;
        }

        return Path.Combine(AppContext.BaseDirectory, p);
    }

    public static async Task ShowOrSaveAsync(
        IWin32Window owner,
        DorreViaApiClient api,
        string? storedPath,
        bool largePreview,
        bool saveAs,
        string dialogTitle)
    {
        if (string.IsNullOrWhiteSpace(storedPath))
            return;

        byte[]? bytes;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the message
            // boxes, dialogs and form that follow require.
            bytes = await DownloadBytesAsync(api, storedPath).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, dialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (bytes == null || bytes.Length == 0)
        {
            MessageBox.Show(owner, "Invoice image not found.", dialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The last segment of the stored path supplies the default save name and the extension of
        // the temp file.
        var fileName = Path.GetFileName(storedPath.Replace('/', Path.DirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = "invoice.jpg";

        try
        {
            if (saveAs)
            {
                using (var sfd = new SaveFileDialog())
                {
                    sfd.Title = "Save invoice image";
                    sfd.FileName = fileName;
                    sfd.Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files|*.*";
                    if (sfd.ShowDialog(owner) != DialogResult.OK)
                        return;
                    await File.WriteAllBytesAsync(sfd.FileName, bytes).ConfigureAwait(true);
                }

                return;
            }

            if (!largePreview)
            {
                // The GUID gives each opened image its own temp file name, and UseShellExecute
                // opens it with the default viewer for its extension.
                var temp = Path.Combine(Path.GetTempPath(), "cb-inv-" + Guid.NewGuid().ToString("N") + Path.GetExtension(fileName));
                await File.WriteAllBytesAsync(temp, bytes).ConfigureAwait(true);
                Process.Start(new ProcessStartInfo(temp) { UseShellExecute = true });
                return;
            }

            using (var preview = new Form
                   {
                       Text = "Invoice Image Preview",
                       Width = 980,
                       Height = 720,
                       StartPosition = FormStartPosition.CenterParent
                   })
            {
                var pic = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = System.Drawing.Color.Black
                };
                // The image is copied into a new Bitmap because an image from Image.FromStream
                // needs its stream open for its whole lifetime, and this stream is disposed when
                // the using ends.
                using (var ms = new MemoryStream(bytes))
                using (var img = Image.FromStream(ms))
                    pic.Image = new Bitmap(img);
                preview.Controls.Add(pic);
                ThemeEngine.ApplyTheme(preview, SessionContext.CurrentTheme);
                preview.ShowDialog(owner);
            }
        }
        catch (Exception ex)
        {
            // Any failure in saving, launching or previewing is shown as a warning box instead of
            // propagating to the caller.
            MessageBox.Show(owner, ex.Message, dialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
