/*
 * Builds a two-row filter panel for report screens: row 1 lets the user pick a free date range, a
 * quarter of a financial year or a whole financial year, and row 2 holds a branch picker.
 * Financial years run from 1 April to 31 March. In quarter or year mode the date pickers are
 * disabled and overwritten with the computed bounds, so From and To always show the active period.
 * GetSelectedPeriod derives the period from the radio state, and ToDateQuery formats it for a
 * request. Callers place Top on their form.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Shared two-row period/branch toolbar for drill-down report screens:
/// row 1 = Date range / Quarterly / Financial year (radio) with its controls,
/// row 2 = branch picker.
/// </summary>
public sealed class ReportPeriodToolbar
{
    public ReportPeriodToolbar()
    {
        static Label PeriodCaption(string text) => new Label
        {
            Text = text,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 8, 4, 0),
            Padding = Padding.Empty
        };

        var fyNow = IstTimeHelper.Today;
        // January to March belong to the year that began the previous April: 15 Feb 2025 gives
        // 2024, and 10 Apr 2025 gives 2025.
        CurrentFyStartYear = fyNow.Month >= 4 ? fyNow.Year : fyNow.Year - 1;

        // Defaults to the first day of the current month: on the 17th, AddDays(1 - 17) steps back
        // 16 days to the 1st.
        From = DatePickerHelper.CreateDatePicker(fyNow.AddDays(1 - fyNow.Day));
        To = DatePickerHelper.CreateDatePicker(fyNow);

        RDate = new RadioButton { Text = "Date range", AutoSize = true, Checked = true, Margin = new Padding(0, 6, 8, 0) };
        RQuarter = new RadioButton { Text = "Quarterly", AutoSize = true, Margin = new Padding(8, 6, 8, 0) };
        RFy = new RadioButton { Text = "Financial year", AutoSize = true, Margin = new Padding(8, 6, 8, 0) };

        CmbQuarter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, Margin = new Padding(0, 4, 8, 0) };
        CmbQuarter.Items.AddRange(["Q1", "Q2", "Q3", "Q4"]);
        CmbQuarter.SelectedIndex = 0;

        CmbFy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Margin = new Padding(0, 4, 0, 0) };
        // Offers six years: the four before the current one, the current one and the next. Each
        // label is "start-YY", so 2024 gives "2024-25", and the :00 format keeps two digits, so
        // 2099 gives "2099-00".
        for (var fy = CurrentFyStartYear - 4; fy <= CurrentFyStartYear + 1; fy++)
        {
            CmbFy.Items.Add($"{fy}-{(fy + 1) % 100:00}");
        }
        // This string must match the loop's label format exactly, or no year is selected.
        CmbFy.SelectedItem = $"{CurrentFyStartYear}-{(CurrentFyStartYear + 1) % 100:00}";

        Top = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 12,
            RowCount = 2
        };
        Top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        for (var i = 0; i < 12; i++)
        {
            // Column 9 is the only percent column, so it absorbs spare width and keeps the
            // controls in columns 0 to 8 packed to the left.
            Top.ColumnStyles.Add(i == 9 ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.AutoSize));
        }

        Top.Controls.Add(RDate, 0, 0);
        Top.Controls.Add(PeriodCaption("From"), 1, 0);
        Top.Controls.Add(From, 2, 0);
        Top.Controls.Add(PeriodCaption("To"), 3, 0);
        Top.Controls.Add(To, 4, 0);
        Top.Controls.Add(RQuarter, 5, 0);
        Top.Controls.Add(CmbQuarter, 6, 0);
        Top.Controls.Add(RFy, 7, 0);
        Top.Controls.Add(CmbFy, 8, 0);
        var branch = new ReportBranchPicker();
        Top.Controls.Add(branch, 0, 1);
        Top.SetColumnSpan(branch, 8);

        // A radio switch raises CheckedChanged on both the old and the new button, so
        // ApplyFilterMode runs twice; it only reads the current state, so the second run gives the
        // same result.
        RDate.CheckedChanged += (_, _) => ApplyFilterMode();
        RQuarter.CheckedChanged += (_, _) => ApplyFilterMode();
        RFy.CheckedChanged += (_, _) => ApplyFilterMode();
        CmbQuarter.SelectedIndexChanged += (_, _) =>
        {
            // The quarter choice affects the period only in quarter mode.
            if (RQuarter.Checked)
            {
                var (quarterFrom, quarterTo) = GetSelectedPeriod();
                From.Value = quarterFrom;
                To.Value = quarterTo;
            }
        };
        CmbFy.SelectedIndexChanged += (_, _) =>
        {
            // The year combo drives both quarter and year modes.
            if (!RDate.Checked)
            {
                var (fyFrom, fyTo) = GetSelectedPeriod();
                From.Value = fyFrom;
                To.Value = fyTo;
            }
        };
    }

    public int CurrentFyStartYear { get; }
    public PasteableDateField From { get; }
    public PasteableDateField To { get; }
    public RadioButton RDate { get; }
    public RadioButton RQuarter { get; }
    public RadioButton RFy { get; }
    public ComboBox CmbQuarter { get; }
    public ComboBox CmbFy { get; }
    public TableLayoutPanel Top { get; }

    public void ApplyFilterMode()
    {
        From.Enabled = RDate.Checked;
        To.Enabled = RDate.Checked;
        CmbQuarter.Enabled = RQuarter.Checked;
        // The year combo stays enabled in quarter mode because a quarter is located inside the
        // selected year.
        CmbFy.Enabled = RQuarter.Checked || RFy.Checked;
        // Despite the variable names, this covers year mode too; in date-range mode the user's
        // typed dates are left untouched.
        if (!RDate.Checked)
        {
            var (quarterFrom, quarterTo) = GetSelectedPeriod();
            From.Value = quarterFrom;
            To.Value = quarterTo;
        }
    }

    private DateTime GetFyStart(string? fy)
    {
        // Falls back to the current year when nothing is selected or the first part isn't numeric;
        // "2024-25" parses to 2024.
        if (string.IsNullOrWhiteSpace(fy)) return new DateTime(CurrentFyStartYear, 4, 1);
        var parts = fy.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 1 || !int.TryParse(parts[0], out var year)) return new DateTime(CurrentFyStartYear, 4, 1);
        return new DateTime(year, 4, 1);
    }

    public (DateTime From, DateTime To) GetSelectedPeriod()
    {
        if (RDate.Checked)
        {
            return (From.Value.Date, To.Value.Date);
        }
        var fyStart = GetFyStart(CmbFy.SelectedItem?.ToString());
        if (RFy.Checked)
        {
            // Ends the day before the next 1 April: 2024-04-01 gives 2025-03-31.
            return (fyStart, fyStart.AddYears(1).AddDays(-1));
        }

        var quarter = CmbQuarter.SelectedItem?.ToString() ?? "Q1";
        var offset = quarter switch
        {
            "Q1" => 0,
            "Q2" => 3,
            "Q3" => 6,
            "Q4" => 9,
            _ => 0
        };
        // Quarters count from April: Q3 of 2024-25 adds 6 months to give 2024-10-01, and the end
        // is 2024-12-31.
        var quarterStart = fyStart.AddMonths(offset);
        return (quarterStart, quarterStart.AddMonths(3).AddDays(-1));
    }

    public Dictionary<string, string> ToDateQuery()
    {
        // Invariant culture keeps the yyyy-MM-dd digits and separators fixed whatever the user's
        // locale.
        var (from, to) = GetSelectedPeriod();
        return new Dictionary<string, string>
        {
            ["from"] = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["to"] = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        };
    }
}
