/*
 * Lists the business's support tickets from the support API in a read-only grid. New requests are
 * posted from the subject and message boxes above the grid. The list loads when the form opens and
 * again after each successful send, so a new ticket shows without a manual refresh.
 */
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>SUPPORT: the business's support requests, and a new request sent to the support team.</summary>
public sealed class SupportForm : Form
{
    private readonly DorreViaApiClient _api;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox _subject = new() { Dock = DockStyle.Fill };
    private readonly TextBox _message = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };

    public SupportForm(DorreViaApiClient api)
    {
        _api = api;
        Text = "Support";
        Width = 900;
        Height = 620;

        var form = new TableLayoutPanel { Dock = DockStyle.Top, Height = 190, ColumnCount = 2, RowCount = 3, Padding = new Padding(8) };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        var submit = new Button { Text = "Send request", Tag = "Primary", AutoSize = true };
        submit.Click += async (_, _) => await SubmitAsync().ConfigureAwait(true);
        form.Controls.Add(new Label { Text = "Subject", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        form.Controls.Add(_subject, 1, 0);
        form.Controls.Add(new Label { Text = "Message", Dock = DockStyle.Fill }, 0, 1);
        form.Controls.Add(_message, 1, 1);
        form.Controls.Add(submit, 1, 2);

        // Friendly headers and hidden columns are reapplied after each bind, because binding a new
        // DataSource rebuilds the columns.
        _grid.DataBindingComplete += (_, _) =>
        {
            DataGridViewPresentationHelper.ApplyFriendlyHeaders(_grid);
            DataGridViewPresentationHelper.HideTechnicalColumns(_grid, "TicketId", false);
        };
        // Docked controls lay out from the last added, so the input panel sits at the top, the
        // caption goes below it and the grid fills the rest.
        Controls.Add(_grid);
        Controls.Add(new Label { Text = "Your requests", Dock = DockStyle.Top, Height = 26, Padding = new Padding(8, 6, 0, 0) });
        Controls.Add(form);
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);
        Load += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.GetAsync("/support/tickets").ConfigureAwait(true);
        if (!response.Success)
        {
            MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // If the response has no items property, binding null clears the grid.
        _grid.DataSource = response.Data?.TryGetProperty("items", out var items) == true ? JsonGridHelper.JsonArrayToDataTable(items) : null;
    }

    private async Task SubmitAsync()
    {
        // Blank or whitespace-only input is rejected before any request is made, and the text sent
        // is trimmed.
        if (string.IsNullOrWhiteSpace(_subject.Text) || string.IsNullOrWhiteSpace(_message.Text))
        {
            MessageBox.Show(this, "Enter a subject and a message.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var response = await _api.PostJsonAsync("/support/tickets", new { Subject = _subject.Text.Trim(), Message = _message.Text.Trim() }).ConfigureAwait(true);
        // The server's message is shown whether the send succeeds or fails; only the title and
        // icon change with success.
        MessageBox.Show(this, response.Message, response.Success ? Text : "Error", MessageBoxButtons.OK, response.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        if (!response.Success)
            return;
        // The inputs are cleared and the list reloaded only after success, so a failed send keeps
        // what was typed.
        _subject.Clear();
        _message.Clear();
        await LoadAsync().ConfigureAwait(true);
    }
}
