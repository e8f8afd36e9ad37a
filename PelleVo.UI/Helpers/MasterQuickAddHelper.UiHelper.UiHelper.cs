/*
 * Opens a master-entry dialog from a combo box so a user can create a category or unit without
 * leaving the current screen, then posts it to the master API. AddCategoryAsync and AddUomAsync
 * follow the same sequence: check write permission, set the session bearer token, prefill a JSON
 * record with a server-previewed code from GetPreviewCodeAsync, let MasterEntityEditDialog edit
 * it, and POST the result. AttachUomQuickAdd wires AddUomAsync into a ComboBox through a sentinel
 * first item. Failures are shown in a message box and reported as 0 or null rather than thrown.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Dialogs;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Quick add categories and units from combo boxes via master API.
/// </summary>
public static class MasterQuickAddHelper
{
    /// <summary>
    /// Sentinel text inserted as the first combo item, so selecting it starts the add flow instead
    /// of being kept as a value. It is compared with Equals against SelectedItem, so the item must
    /// be this same string.
    /// </summary>
    public const string AddUomItem = "+ Add unit";

    public static async Task<int> AddCategoryAsync(IWin32Window owner, DorreViaApiClient api)
    {
        // Without write permission the method returns 0 silently, the same result as a cancel or
        // failure, so callers cannot tell these cases apart.
        if (!ScreenPermissionHelper.GetPermission("CATEGORY").CanWrite)
            return 0;
        try
        {
            api.SetBearerToken(SessionContext.BearerToken);
            // This is a blank draft for the dialog. CategoryCode is "" when the preview lookup
            // fails. ConfigureAwait(true) resumes on the UI context, so the dialog and message
            // boxes after each await run on the UI thread.
            var o = new System.Text.Json.Nodes.JsonObject
            {
                ["CategoryCode"] = await GetPreviewCodeAsync(api, "categories").ConfigureAwait(true),
                ["CategoryName"] = "",
                ["Description"] = "",
                ["IsActive"] = true
            };
            var json = o.ToJsonString();
            // Cancel returns 0 with nothing posted. imageSync carries any image changes made in
            // the dialog, and these are uploaded only once the record has an id.
            if (!MasterEntityEditDialog.ShowEdit(owner, "categories", "Add — categories", json, out var jsonOut, null, null, api, 0, out var imageSync))
                return 0;
            var res = await api.PostJsonRawAsync("/masters/categories", jsonOut).ConfigureAwait(true);
            if (!res.Success)
            {
                MessageBox.Show(owner, res.Message, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 0;
            }

            // The new id is read from data.item.CategoryId. If the response lacks it or it is not
            // an Int32, newId stays 0 and image sync is skipped, although the category was already
            // saved.
            var newId = 0;
            if (res.Data is { } data &&
                data.TryGetProperty("item", out var item) &&
                item.TryGetProperty("CategoryId", out var idProp) &&
                idProp.TryGetInt32(out var id))
                newId = id;
            if (newId > 0 && imageSync is { HasWork: true })
            {
                var upload = await ProductImageUploadHelper.SyncAsync(api, "categories", newId, imageSync).ConfigureAwait(true);
                // An image failure only warns, and the method still returns the saved id.
                if (upload is not null && !upload.Success)
                    MessageBox.Show(owner, upload.Message ?? "Category saved but image upload failed.", null, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            return newId;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 0;
        }
    }

    /// <summary>
    /// Returns the new unit's trimmed code. It returns null when permission is missing, the dialog
    /// is cancelled, the API fails or an exception is thrown.
    /// </summary>
    public static async Task<string?> AddUomAsync(IWin32Window owner, DorreViaApiClient api)
    {
        if (!ScreenPermissionHelper.GetPermission("UOM").CanWrite)
            return null;
        try
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var o = new System.Text.Json.Nodes.JsonObject
            {
                ["UomCode"] = await GetPreviewCodeAsync(api, "uoms").ConfigureAwait(true),
                ["DisplayName"] = "",
                ["SortOrder"] = 0,
                ["IsActive"] = true
            };
            var json = o.ToJsonString();
            if (!MasterEntityEditDialog.ShowEdit(owner, "uoms", "Add — units", json, out var jsonOut))
                return null;
            var res = await api.PostJsonRawAsync("/masters/uoms", jsonOut).ConfigureAwait(true);
            if (!res.Success)
            {
                MessageBox.Show(owner, res.Message, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // The code echoed back in data.item.UomCode wins. Otherwise the code falls back to the
            // one in the edited JSON, which is null if that JSON has no UomCode.
            if (res.Data is { } data &&
                data.TryGetProperty("item", out var item) &&
                item.TryGetProperty("UomCode", out var codeProp) &&
                codeProp.ValueKind == JsonValueKind.String)
                return codeProp.GetString()?.Trim();
            return System.Text.Json.Nodes.JsonNode.Parse(jsonOut)?["UomCode"]?.GetValue<string>()?.Trim();
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
    }

    /// <summary>
    /// Asks GET /masters/{entity}?previewCode=1 for the next code. Any failure, exception or
    /// non-string code gives "", so callers always receive a non-null string.
    /// </summary>
    public static async Task<string> GetPreviewCodeAsync(DorreViaApiClient api, string entity)
    {
        JsonElement codeEl = default;
        try
        {
            var res = await api.GetAsync($"/masters/{entity}", CancellationToken.None,
                new Dictionary<string, string> { ["previewCode"] = "1" }).ConfigureAwait(true);
            if (res.Success &&
                res.Data is { } d &&
                d.TryGetProperty("code", out codeEl) &&
                codeEl.ValueKind == JsonValueKind.String)
                return codeEl.GetString() ?? "";
        }
        catch
        {
        }

        return "";
    }

    public static void AttachUomQuickAdd(ComboBox cmb, DorreViaApiClient api, IWin32Window owner)
    {
        if (!ScreenPermissionHelper.GetPermission("UOM").CanWrite)
            return;
        // Inserting at index 0 shifts every index, so the previous selection is restored by item
        // afterwards.
        var lastItem = cmb.SelectedItem;
        cmb.Items.Insert(0, AddUomItem);
        cmb.SelectedItem = lastItem;
        // Guards against re-entry: the handler changes the selection itself below, which raises
        // SelectedIndexChanged again while the dialog is still awaited.
        var busy = false;
        cmb.SelectedIndexChanged += async (_, _) =>
        {
            if (busy)
                return;
            if (!Equals(cmb.SelectedItem, AddUomItem))
            {
                lastItem = cmb.SelectedItem;
                return;
            }

            busy = true;
            try
            {
                // Selection moves off the sentinel back to the previous item, or to none, before
                // the dialog opens, so a cancel leaves the combo as it was.
                if (lastItem is null)
                    cmb.SelectedIndex = -1;
                else
                    cmb.SelectedItem = lastItem;
                var code = await AddUomAsync(owner, api).ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(code))
                    return;
                // An existing entry whose text matches the new code ignoring case is reused, so
                // "kg" selects an item "KG". If there is no match, the code is appended.
                var match = cmb.Items.Cast<object>()
                    .FirstOrDefault(x => string.Equals(x?.ToString(), code, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    cmb.Items.Add(code);
                    match = code;
                }

                cmb.SelectedItem = match;
                lastItem = match;
            }
            finally { busy = false; }
        };
    }
}
