/*
 * Adds one "Sort by" drop-down per form and applies the chosen order to every DataTable-bound grid
 * on that form. The per-form state is stored in a ConditionalWeakTable keyed by the form, so it
 * lives only as long as the form does. Ensure is called per grid and creates the bar only when
 * there is more than one option or the screen name contains "Report". On first use it loads the
 * saved choice from /ui/screen-sort. A user change in the combo sorts the grids and saves the
 * choice with PUT. Sorted tables keep a link to their original in ExtendedProperties, so each sort
 * starts from the unsorted data. The Suppress and Applying flags stop programmatic selections and
 * rebinding from feeding back into Apply.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

public static class ScreenSortBar
{
    /// <summary>
    /// Client used for loading and saving the sort; when it is null no request is made and sorting
    /// stays local.
    /// </summary>
    public static DorreViaApiClient? Api { get; set; }

    private static readonly ConditionalWeakTable<Form, State> States = new();

    /// <summary>
    /// The grid is registered with the form state before the Applying check, so grids that Ensure
    /// sees during a rebind are still tracked. A visible bar is hidden again if this grid offers
    /// one option or fewer on a non-report screen.
    /// </summary>
    public static void Ensure(DataGridView grid)
    {
        if (grid.IsDisposed) return;
        var form = grid.FindForm();
        if (form is null || form.IsDisposed) return;
        var screen = form.GetType().Name;
        var options = ScreenSortCatalog.OptionsFor(ColumnNames(grid), screen);
        var report = screen.Contains("Report", StringComparison.OrdinalIgnoreCase);

        if (!States.TryGetValue(form, out var state))
        {
            if (options.Count <= 1 && !report) return;
            state = Create(form);
        }

        if (!state.Grids.Contains(grid)) state.Grids.Add(grid);
        // While Apply is rebinding grids, no refilling or re-sorting happens here.
        if (state.Applying) return;

        if (options.Count <= 1 && !report)
        {
            state.Combo.Visible = false;
            return;
        }

        state.Combo.Visible = true;
        Fill(state, options);
        if (!state.Loaded)
        {
            // This call is not awaited; LoadAsync marks the state loaded before its first await,
            // so the load runs at most once per form.
            _ = LoadAsync(form, state);
        }
        else if (state.Combo.SelectedItem is ScreenSortOption selected &&
                 !string.Equals(selected.Id, "auto", StringComparison.OrdinalIgnoreCase) &&
                 grid.DataSource is DataTable current &&
                 !string.Equals((current.ExtendedProperties["ScreenSortApplied"] as string) ?? "auto",
                     selected.Id, StringComparison.OrdinalIgnoreCase))
        {
            // Mono's grid shows no rows when its DataSource is set again from inside its binding
            // callback, so the sort is applied once that callback has returned.
            grid.BeginInvoke(new Action(() => Apply(form, state, selected.Id, false)));
        }
    }

    /// <summary>
    /// Builds the label and combo pair and places it in the form's filter row, or in a new
    /// top-docked panel tagged ScreenSortBar when no such row exists. Only SelectedIndexChanged
    /// events raised outside Suppress apply the sort and save it.
    /// </summary>
    private static State Create(Form form)
    {
        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 200,
            Height = 34,
            Tag = "ScreenSortCombo",
            Margin = new Padding(0, 2, 0, 2),
            IntegralHeight = false,
            DropDownHeight = 280
        };
        var label = new Label
        {
            Text = "Sort by",
            AutoSize = true,
            MinimumSize = new Size(0, 34),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = Padding.Empty,
            Margin = new Padding(0, 2, 6, 2),
            Tag = "ScreenSortLabel"
        };
        var pair = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(8, 0, 0, 0),
            Padding = Padding.Empty,
            Tag = "ScreenSortPair"
        };
        pair.Controls.Add(label);
        pair.Controls.Add(combo);

        var row = FindFilterRow(form);
        if (row is not null)
        {
            row.Controls.Add(pair);
            // Wrapping is turned on so the added pair can move to a new line instead of widening
            // the row.
            row.WrapContents = true;
        }
        else
        {
            var fallback = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = false,
                Padding = new Padding(8, 4, 8, 0),
                Tag = "ScreenSortBar"
            };
            fallback.Controls.Add(pair);
            form.Controls.Add(fallback);
        }

        var state = new State { Combo = combo };
        combo.SelectedIndexChanged += (_, _) =>
        {
            if (state.Suppress || combo.SelectedItem is not ScreenSortOption selected) return;
            Apply(form, state, selected.Id, true);
        };
        States.Add(form, state);
        return state;
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the UI thread, which the control updates after the request
    /// need. A missing or non-string sortBy falls back to "auto". The selection is made under
    /// Suppress so the loaded value is applied without being saved again. Any exception is
    /// swallowed.
    /// </summary>
    private static async Task LoadAsync(Form form, State state)
    {
        state.Loaded = true;
        var client = Api;
        if (client is null || string.IsNullOrWhiteSpace(SessionContext.BearerToken)) return;
        try
        {
            client.SetBearerToken(SessionContext.BearerToken);
            var response = await client.GetAsync("/ui/screen-sort", default,
                new Dictionary<string, string> { ["screenName"] = form.GetType().Name }).ConfigureAwait(true);
            if (form.IsDisposed || !response.Success || response.Data is not { } data) return;
            var id = "auto";
            if (data.TryGetProperty("sortBy", out var sort) && sort.ValueKind == JsonValueKind.String)
                id = sort.GetString() ?? "auto";
            var resolved = ScreenSortCatalog.Resolve(CurrentOptions(state), id);
            state.Suppress = true;
            try { Select(state.Combo, resolved.Id); }
            finally { state.Suppress = false; }
            if (!string.Equals(resolved.Id, "auto", StringComparison.OrdinalIgnoreCase))
                Apply(form, state, resolved.Id, false);
        }
        catch
        {
            // The native sort bar must never block a grid from loading.
        }
    }

    /// <summary>
    /// Walks a snapshot of Grids because setting DataSource can register more grids. Grids not
    /// bound to a DataTable are skipped. For each grid, source is the unsorted original and input
    /// is the full paged data, each defaulting to the bound table when no link is stored. The sort
    /// id and screen name are stamped on both tables.
    /// </summary>
    private static void Apply(Form form, State state, string sortId, bool save)
    {
        if (state.Applying) return;
        state.Applying = true;
        try
        {
            var screen = form.GetType().Name;
            foreach (var grid in state.Grids.ToArray())
            {
                if (grid.IsDisposed || grid.DataSource is not DataTable incoming) continue;
                var source = incoming.ExtendedProperties["ScreenSortSource"] as DataTable ?? incoming;
                var input = incoming.ExtendedProperties["ScreenSortInput"] as DataTable ?? source;
                source.ExtendedProperties["ScreenSortId"] = sortId;
                source.ExtendedProperties["ScreenSortScreen"] = screen;
                if (!ReferenceEquals(input, source))
                {
                    input.ExtendedProperties["ScreenSortId"] = sortId;
                    input.ExtendedProperties["ScreenSortScreen"] = screen;
                }
                // Paged grids are rebound to a fresh slice of the full input at the same page and
                // size, instead of being ordered here.
                if (incoming.ExtendedProperties["ScreenSortPage"] is int page
                    && incoming.ExtendedProperties["ScreenSortPageSize"] is int size)
                {
                    grid.DataSource = ClientPagedTable.Slice(input, page, size, out _, out _);
                    continue;
                }
                var sorted = ScreenSortCatalog.Order(source, sortId);
                // Linking the new table back to its source means the next Apply sorts from the
                // original, not from an already sorted copy.
                if (!ReferenceEquals(sorted, source))
                    sorted.ExtendedProperties["ScreenSortSource"] = source;
                // Ensure compares this marker with the selected option to decide whether a newly
                // bound table still needs sorting.
                sorted.ExtendedProperties["ScreenSortApplied"] = sortId;
                grid.DataSource = sorted;
            }
            if (save) _ = SaveAsync(form, sortId);
        }
        finally { state.Applying = false; }
    }

    /// <summary>
    /// Fire-and-forget: a failed save leaves the local order in place and is not retried.
    /// </summary>
    private static async Task SaveAsync(Form form, string sortId)
    {
        var client = Api;
        if (client is null) return;
        try
        {
            client.SetBearerToken(SessionContext.BearerToken);
            await client.PutJsonAsync("/ui/screen-sort", new Dictionary<string, object?>
            {
                ["screenName"] = form.GetType().Name,
                ["sortBy"] = sortId
            }).ConfigureAwait(true);
        }
        catch
        {
            // The local order has already updated.
        }
    }

    /// <summary>
    /// Unbound grids fall back to each column's DataPropertyName, with blank names dropped.
    /// </summary>
    private static List<string> ColumnNames(DataGridView grid) => grid.DataSource is DataTable table
        ? table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList()
        : grid.Columns.Cast<DataGridViewColumn>().Select(c => c.DataPropertyName).Where(n => !string.IsNullOrWhiteSpace(n)).Cast<string>().ToList();

    /// <summary>
    /// Uses the first live grid that offers more than one option. Otherwise it returns the options
    /// for an empty column list and no screen.
    /// </summary>
    private static List<ScreenSortOption> CurrentOptions(State state)
    {
        foreach (var grid in state.Grids)
        {
            if (grid.IsDisposed) continue;
            var options = ScreenSortCatalog.OptionsFor(ColumnNames(grid), grid.FindForm()?.GetType().Name);
            if (options.Count > 1) return options;
        }
        return ScreenSortCatalog.OptionsFor(Array.Empty<string>(), null);
    }

    /// <summary>
    /// Keeps the previously selected id across the refill, defaulting to "auto". It works under
    /// Suppress so rebuilding the items does not trigger Apply.
    /// </summary>
    private static void Fill(State state, List<ScreenSortOption> options)
    {
        var selected = state.Combo.SelectedItem is ScreenSortOption s ? s.Id : "auto";
        state.Suppress = true;
        try
        {
            state.Combo.Items.Clear();
            foreach (var option in options) state.Combo.Items.Add(option);
            Select(state.Combo, selected);
            if (state.Combo.SelectedIndex < 0 && state.Combo.Items.Count > 0) state.Combo.SelectedIndex = 0;
        }
        finally { state.Suppress = false; }
    }

    /// <summary>
    /// An unknown id selects the first item when there is one.
    /// </summary>
    private static void Select(ComboBox combo, string id)
    {
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ScreenSortOption option &&
                string.Equals(option.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Searches the tree depth-first. A row with a "Search" label is preferred, and the last such
    /// row found wins. Otherwise it takes the first row with any other non-empty label except "Sort
    /// by". The fallback sort panel itself is never chosen.
    /// </summary>
    private static FlowLayoutPanel? FindFilterRow(Control root)
    {
        FlowLayoutPanel? search = null;
        FlowLayoutPanel? filter = null;
        void Walk(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is FlowLayoutPanel row && !string.Equals(row.Tag as string, "ScreenSortBar", StringComparison.Ordinal))
                {
                    foreach (var control in row.Controls)
                    {
                        if (control is not Label label) continue;
                        var text = (label.Text ?? "").Trim();
                        if (string.Equals(text, "Search", StringComparison.OrdinalIgnoreCase)) search = row;
                        else if (text.Length > 0 && !string.Equals(text, "Sort by", StringComparison.OrdinalIgnoreCase))
                            filter ??= row;
                    }
                }
                Walk(child);
            }
        }
        Walk(root);
        return search ?? filter;
    }

    /// <summary>
    /// Per-form state: the combo, the grids seen so far, whether the saved sort was requested, and
    /// the two re-entrancy flags.
    /// </summary>
    private sealed class State
    {
        public ComboBox Combo { get; set; } = null!;
        public List<DataGridView> Grids { get; } = new();
        public bool Loaded { get; set; }
        public bool Suppress { get; set; }
        public bool Applying { get; set; }
    }
}

/// <summary>
/// One sort choice: a column and direction under an id used for saving. ToString returns Label so
/// the combo displays it.
/// </summary>
public sealed class ScreenSortOption
{
    public ScreenSortOption(string id, string label, string column, bool descending)
    {
        Id = id;
        Label = label;
        Column = column;
        Descending = descending;
    }

    public string Id { get; }
    public string Label { get; }
    public string Column { get; }
    public bool Descending { get; }

    public override string ToString() => Label;
}
