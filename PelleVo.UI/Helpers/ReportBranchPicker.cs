/*
 * A toolbar button that sets which branches a report covers, storing the choice as text in the
 * shared static ReportBranchScope.BranchIds: "all", a comma-separated id list, or one id. The
 * branch list is read once from SessionContext.Bootstrap when the control is built. Clicking the
 * button opens a modal checklist. On Apply the ticks are turned back into the scope string and the
 * button label is rebuilt. Both the ticks and the label come from re-parsing that stored string.
 */
using System.Linq;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Branch filter on report toolbars. Persists ReportBranchScope (not a one-shot ComboBox SelectedValue).
/// </summary>
public sealed class ReportBranchPicker : UserControl
{
    private readonly Button _button = new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Text = "Branches"
    };
    /// <summary>
    /// Kept in the order Bootstrap lists them, because dialog item i maps to _branches[i - 1]; item
    /// 0 is "All branches".
    /// </summary>
    private readonly List<(long Id, string Name)> _branches = new();

    public ReportBranchPicker()
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Margin = new Padding(0, 4, 8, 0);

        _branches.AddRange(ReadBranches());
        // With zero or one branch the picker hides and returns before the scope is defaulted or
        // the button is added, so it never writes ReportBranchScope.
        if (_branches.Count <= 1)
        {
            Visible = false;
            return;
        }

        // An empty scope defaults to the session's current branch; if the session has none,
        // CurrentBranchId returns "" and the scope stays empty.
        if (string.IsNullOrWhiteSpace(ReportBranchScope.BranchIds))
            ReportBranchScope.BranchIds = CurrentBranchId();

        _button.Text = LabelText();
        _button.Click += (_, _) => Choose();
        Controls.Add(_button);
    }

    private void Choose()
    {
        using var dlg = new Form
        {
            Text = "Branches in this report",
            StartPosition = FormStartPosition.CenterParent,
            Width = 420,
            Height = 460,
            MinimizeBox = false,
            MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog
        };

        var lbl = new Label
        {
            Text = "Tick one, several, or all. Totals are combined for the ticked branches. Load the report again to apply.",
            Dock = DockStyle.Top,
            Height = 48
        };
        var list = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true
        };
        var selected = SelectedIds();
        // "All branches" starts ticked only when the parsed set is as large as the branch list,
        // which is always true for "all".
        var allSelected = selected.Count == _branches.Count;
        list.Items.Add("All branches", allSelected);
        foreach (var b in _branches)
            list.Items.Add(b.Name, selected.Contains(b.Id));

        // ItemCheck fires before the state changes, so NewValue is read; the loop is deferred with
        // BeginInvoke until this event finishes. Only item 0 drives the others, and ticking a
        // single branch never changes item 0.
        list.ItemCheck += (_, evt) =>
        {
            if (evt.Index != 0)
                return;
            var check = evt.NewValue == CheckState.Checked;
            BeginInvoke(() =>
            {
                for (var i = 1; i < list.Items.Count; i++)
                    list.SetItemChecked(i, check);
            });
        };

        var apply = new Button
        {
            Text = "Apply",
            DialogResult = DialogResult.OK,
            Dock = DockStyle.Bottom,
            Height = 36
        };

        // The Fill list is added first, so it takes only the space left after the Top label and
        // Bottom button dock.
        dlg.Controls.Add(list);
        dlg.Controls.Add(lbl);
        dlg.Controls.Add(apply);
        dlg.AcceptButton = apply;

        // Cancelling or closing the dialog leaves the scope and label unchanged.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
            return;

        var ids = new List<long>();
        for (var i = 1; i < list.Items.Count; i++)
        {
            if (list.GetItemChecked(i))
                ids.Add(_branches[i - 1].Id);
        }

        // Nothing ticked falls back to the current branch, or else the first listed branch; every
        // branch ticked is stored as "all"; otherwise, for example, ids 3 and 7 become "3,7".
        if (ids.Count == 0)
            ReportBranchScope.BranchIds = CurrentBranchId() is { Length: > 0 } cur ? cur : _branches[0].Id.ToString();
        else if (ids.Count == _branches.Count)
            ReportBranchScope.BranchIds = "all";
        else
            ReportBranchScope.BranchIds = string.Join(",", ids);

        _button.Text = LabelText();
    }

    /// <summary>
    /// "all" in any case yields every known id; otherwise trimmed comma parts are parsed and
    /// unreadable ones dropped, so " 3, x,7" gives {3, 7} and empty text gives an empty set.
    /// </summary>
    private HashSet<long> SelectedIds()
    {
        var raw = ReportBranchScope.BranchIds ?? "";
        if (string.Equals(raw, "all", StringComparison.OrdinalIgnoreCase))
            return _branches.Select(b => b.Id).ToHashSet();

        var set = new HashSet<long>();
        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (long.TryParse(part, out var id))
                set.Add(id);
        }

        return set;
    }

    /// <summary>
    /// For example, one id shows that branch's name, or "1" if the id is not in the list
    /// (FirstOrDefault yields a tuple with a null Name), two ids show "Branches: 2", and none shows
    /// "Branches".
    /// </summary>
    private string LabelText()
    {
        var raw = ReportBranchScope.BranchIds ?? "";
        if (string.Equals(raw, "all", StringComparison.OrdinalIgnoreCase))
            return "Branches: All";

        var ids = SelectedIds();
        if (ids.Count == 1)
        {
            var name = _branches.FirstOrDefault(b => b.Id == ids.First()).Name;
            return "Branches: " + (string.IsNullOrWhiteSpace(name) ? "1" : name);
        }

        return ids.Count > 1 ? $"Branches: {ids.Count}" : "Branches";
    }

    /// <summary>
    /// Returns "" unless Bootstrap.Branch is a JSON object whose BranchId is a positive 64-bit
    /// integer.
    /// </summary>
    private static string CurrentBranchId()
    {
        var b = SessionContext.Bootstrap?.Branch;
        if (b is { ValueKind: System.Text.Json.JsonValueKind.Object } je
            && je.TryGetProperty("BranchId", out var idEl)
            && idEl.TryGetInt64(out var bid)
            && bid > 0)
            return bid.ToString();
        return "";
    }

    /// <summary>
    /// Entries that are not objects or lack a positive integer BranchId are skipped, and a missing
    /// BranchName becomes "Branch". A missing or non-array Branches value gives an empty list,
    /// which hides the picker.
    /// </summary>
    private static List<(long Id, string Name)> ReadBranches()
    {
        var list = new List<(long, string)>();
        if (SessionContext.Bootstrap?.Branches is not { ValueKind: System.Text.Json.JsonValueKind.Array } arr)
            return list;
        foreach (var b in arr.EnumerateArray())
        {
            if (b.ValueKind != System.Text.Json.JsonValueKind.Object)
                continue;
            if (!b.TryGetProperty("BranchId", out var idEl) || !idEl.TryGetInt64(out var id) || id <= 0)
                continue;
            var name = b.TryGetProperty("BranchName", out var nm) ? nm.GetString() ?? "Branch" : "Branch";
            list.Add((id, name));
        }

        return list;
    }
}
