/*
 * Builds a small window with a note, an export button and an import button for a full JSON backup.
 * Export asks for a target file first, then fetches `/backup/export` and writes the raw JSON of
 * the response data to that file. Import reads and parses a file and accepts either a document
 * wrapped under "backup" or a bare payload. It then wraps the payload under "backup" again, posts
 * it to `/backup/import` and shows the server's message. Each handler sets the session bearer
 * token on the passed-in client just before its request.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>Office admin: export / import full JSON backup (super user).</summary>
public sealed class BackupFormErp : Form
{
    public BackupFormErp(DorreViaApiClient api)
    {
        Text = "Backup / restore (JSON)";
        Width = 640;
        Height = 220;
        // Rows one and two have a fixed 36-pixel height for the note and the export button, and
        // the import button takes all remaining height.
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(12) };
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var info = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Import replaces tenant data for exported tables. Super user only. Same BusinessId as current session.",
            TextAlign = ContentAlignment.MiddleLeft
        };

        var export = new Button { Text = "Export to file…", Dock = DockStyle.Fill };
        export.Click += async (_, _) =>
        {
            using var sfd = new SaveFileDialog { Filter = "JSON|*.json", FileName = "dorrevia-backup.json" };
            // Cancelling the save dialog returns before any request, so nothing is fetched that
            // would be thrown away.
            if (sfd.ShowDialog(this) != DialogResult.OK)
                return;
            api.SetBearerToken(SessionContext.BearerToken);
            // `ConfigureAwait(true)` resumes on the UI thread, which the later `MessageBox` calls
            // and the form owner need.
            var resp = await api.GetAsync("/backup/export").ConfigureAwait(true);
            if (!resp.Success)
            {
                MessageBox.Show(resp.Message);
                return;
            }

            var path = sfd.FileName;
            // When the response has no data, `{}` is written so that the saved file is still valid
            // JSON.
            var json = resp.Data?.GetRawText() ?? "{}";
            await System.IO.File.WriteAllTextAsync(path, json).ConfigureAwait(true);
            MessageBox.Show(this, "Saved.", null, MessageBoxButtons.OK, MessageBoxIcon.Information);
        };

        var import = new Button { Text = "Import from file…", Dock = DockStyle.Fill };
        import.Click += async (_, _) =>
        {
            using var ofd = new OpenFileDialog { Filter = "JSON|*.json" };
            if (ofd.ShowDialog(this) != DialogResult.OK)
                return;
            var raw = await System.IO.File.ReadAllTextAsync(ofd.FileName).ConfigureAwait(true);
            JsonNode? parsed;
            try
            {
                // Malformed text makes `Parse` throw; the error text is shown and the import stops
                // before any request is sent.
                parsed = JsonNode.Parse(raw);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Invalid JSON", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Given {"backup": {...}}, the inner object is used; for any other document without
            // that property, the whole document is treated as the payload. A file containing just
            // `null` ends up here as null.
            var inner = parsed?["backup"] ?? parsed;
            if (inner == null)
            {
                MessageBox.Show(this, "Backup payload not found.", null, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            api.SetBearerToken(SessionContext.BearerToken);
            // The selected node still belongs to the parsed document, so it is deep-cloned before
            // being attached to the new wrapper object, which would not accept a node that already
            // has a parent.
            var wrapper = new JsonObject { ["backup"] = inner.DeepClone() };
            var resp = await api.PostJsonRawAsync("/backup/import", wrapper.ToJsonString()).ConfigureAwait(true);
            // The dialog title and icon follow `resp.Success`, while the text is always the
            // server's message.
            MessageBox.Show(this, resp.Message, resp.Success ? "OK" : "Error", MessageBoxButtons.OK, resp.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        };

        table.Controls.Add(info, 0, 0);
        table.Controls.Add(export, 0, 1);
        table.Controls.Add(import, 0, 2);
        Controls.Add(table);
        // The theme is applied after every control is in place, so the styling reaches all of
        // them.
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
    }
}
