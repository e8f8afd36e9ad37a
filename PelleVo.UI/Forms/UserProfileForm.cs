/*
 * A fixed-size dialog that shows the signed-in user's username, display name, email and mobile,
 * taken from the session's bootstrap user JSON, and lets the user save edits. Save requires a
 * non-blank username and email. It then sends all four trimmed fields with the session bearer
 * token as a PUT to /auth/profile. On success it refreshes the bootstrap, reloads the boxes from
 * it and sets an OK result. On failure it shows the server's message and keeps the dialog open.
 */
using System.Text.Json;
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class UserProfileForm : Form
{
	private readonly DorreViaApiClient _api;
	private readonly TextBox _username = new() { Dock = DockStyle.Fill };
	private readonly TextBox _displayName = new() { Dock = DockStyle.Fill };
	private readonly TextBox _email = new() { Dock = DockStyle.Fill, PlaceholderText = "you@example.com" };
	private readonly TextBox _mobile = new() { Dock = DockStyle.Fill, PlaceholderText = "Mobile number" };

	public UserProfileForm(DorreViaApiClient api)
	{
		_api = api;
		Text = "My profile";
		Width = 460;
		Height = 280;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		StartPosition = FormStartPosition.CenterParent;

		TableLayoutPanel layout = new()
		{
			Dock = DockStyle.Fill,
			ColumnCount = 2,
			RowCount = 4,
			Padding = new Padding(16)
		};
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		for (int i = 0; i < 4; i++)
		{
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
		}

		// If the bootstrap has no user or the user is not a JSON object, all four boxes stay
		// empty.
		LoadFromSession();

		AddRow(0, "Username", _username);
		AddRow(1, "Display name", _displayName);
		AddRow(2, "Email", _email);
		AddRow(3, "Mobile", _mobile);

		FlowLayoutPanel actions = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(12, 4, 12, 8) };
		Button closeBtn = new() { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true };
		Button saveBtn = new() { Text = "Save", Tag = "Primary", AutoSize = true, MinimumSize = new Size(96, 32) };
		// ConfigureAwait(true) resumes on the UI thread, which the message boxes and text box
		// reads in SaveProfileAsync need.
		saveBtn.Click += async (_, _) => await SaveProfileAsync().ConfigureAwait(true);
		actions.Controls.Add(closeBtn);
		actions.Controls.Add(saveBtn);

		Controls.Add(layout);
		Controls.Add(actions);
		// Enter runs Save and Escape triggers Close, whose Cancel result ends a modal dialog
		// without saving.
		AcceptButton = saveBtn;
		CancelButton = closeBtn;
		ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

		void AddRow(int r, string label, Control c)
		{
			layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, r);
			layout.Controls.Add(c, 1, r);
		}
	}

	private void LoadFromSession()
	{
		JsonElement? user = SessionContext.Bootstrap?.User;
		if (user is not { ValueKind: JsonValueKind.Object })
		{
			return;
		}

		_username.Text = ReadString(user.Value, "Username");
		_displayName.Text = ReadString(user.Value, "DisplayName");
		_email.Text = ReadString(user.Value, "Email");
		_mobile.Text = ReadString(user.Value, "Mobile");
	}

	private static string ReadString(JsonElement user, string prop)
	{
		// A missing property or a non-string value such as null or a number gives "", so a text
		// box never receives null.
		return user.TryGetProperty(prop, out JsonElement value) && value.ValueKind == JsonValueKind.String
			? value.GetString() ?? ""
			: "";
	}

	private async Task SaveProfileAsync()
	{
		// Only username and email are required, checked after trimming. Display name and mobile
		// may be sent blank.
		string username = _username.Text.Trim();
		string email = _email.Text.Trim();
		if (string.IsNullOrWhiteSpace(username))
		{
			MessageBox.Show(this, "Username is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		if (string.IsNullOrWhiteSpace(email))
		{
			MessageBox.Show(this, "Email is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		// The token is set again on every save, so the request carries whatever token the session
		// holds at that moment.
		_api.SetBearerToken(SessionContext.BearerToken);
		ApiResponseDto response = await _api.PutJsonAsync(
			"/auth/profile",
			new
			{
				Username = username,
				DisplayName = _displayName.Text.Trim(),
				Email = email,
				Mobile = _mobile.Text.Trim()
			}).ConfigureAwait(true);

		if (!response.Success)
		{
			MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		// After the refresh, LoadFromSession repopulates the boxes from the refreshed session data
		// rather than from what was typed.
		await new AuthService(_api).RefreshBootstrapAsync().ConfigureAwait(true);
		LoadFromSession();
		MessageBox.Show(this, response.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
		// Setting DialogResult closes the form when it is shown modally.
		DialogResult = DialogResult.OK;
	}
}
