/*
 * Builds a modal dialog that collects business details and an administrator login, validates the
 * required fields and password locally, and posts everything to the registration endpoint. The
 * constructor assembles a header, a scrolling two-column table of labeled inputs, a note, and a
 * footer with two buttons. Each input's TextBox is stored in a dictionary keyed by field name so
 * the submit handler can read values later. A local submitting flag, disabled buttons and a
 * loading overlay keep a second request from starting while one is in flight, and DialogResult
 * becomes OK only when the server reports success.
 */
using PelleVo.ApiClient;
using PelleVo.Models.Api;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

public sealed class BusinessRegisterForm : Form
{
    // Double-buffer the whole client area so panel repaints never flicker.
    protected override CreateParams CreateParams
    {
        get
        {
            // Starting from the base parameters and OR-ing in one bit adds the composited style
            // without clearing any style the base class already set.
            var cp = base.CreateParams;
            cp.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
            return cp;
        }
    }

    /// <summary>
    /// The api client is used only by the submit handler, which captures it.
    /// </summary>
    public BusinessRegisterForm(DorreViaApiClient api)
    {
        Text = "Register New Business";
        Width = 720;
        Height = 780;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimizeBox = false;
        MaximizeBox = false;
        BackColor = AuthUiFx.PageBg;

        // Keys compare case-insensitively, and because entries are set through the indexer, a
        // repeated key would replace the earlier TextBox rather than throw.
        var fields = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);

        // ---- Header ----
        var header = AuthUiFx.CreateAnimatedHeader(this,
            "🏪", "Register new business",
            "One-week Trial — sign in with the account you create.",
            height: 112, animate: false);

        // ---- Two-column layout for every field ----
        var fieldsLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(0)
        };
        // Column 0 holds labels at a fixed width, and column 1 takes all remaining width for the
        // inputs.
        fieldsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        fieldsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Each call returns a fresh Label with its own Font, so one heading can be placed on each
        // section row.
        Label SectionLabel(string text) => new()
        {
            Text = text.ToUpperInvariant(),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            ForeColor = AuthUiFx.AccentBlue,
            BackColor = AuthUiFx.PageBg,
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 30,
            TextAlign = ContentAlignment.MiddleLeft
        };

        // Each call appends one auto-sized row and fills it, so RowCount - 1 is always the index
        // of the row just added. The placeholder is picked by key, and keys outside the four
        // listed get an empty one. Multiline fields pass 3 instead of 1 to MakeInput.
        void AddLabeled(string key, string label, bool password = false, bool multiline = false)
        {
            fieldsLayout.RowCount++;
            fieldsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var input = AuthUiFx.MakeInput(
                key == "businessName" ? "Your shop / company name"
                : key == "adminUsername" ? "Choose a login username"
                : key == "adminPassword" ? "Min 6 characters"
                : key == "confirmPassword" ? "Repeat the password" : "",
                out var tb, password, "", multiline ? 3 : 1);
            input.Dock = DockStyle.Fill;
            input.Margin = new Padding(0, 2, 0, 2);
            // The dictionary keeps the inner TextBox from the out parameter, not the wrapper
            // control, because the submit handler reads its Text.
            fields[key] = tb;
            fieldsLayout.Controls.Add(new Label
            {
                Text = label,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = AuthUiFx.LabelText,
                BackColor = AuthUiFx.PageBg
            }, 0, fieldsLayout.RowCount - 1);
            fieldsLayout.Controls.Add(input, 1, fieldsLayout.RowCount - 1);
        }

        // Business section
        fieldsLayout.RowCount++;
        fieldsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The heading goes in column 1 only, leaving column 0 empty, so it lines up with the
        // inputs rather than the labels.
        fieldsLayout.Controls.Add(SectionLabel("Business"), 1, fieldsLayout.RowCount - 1);
        AddLabeled("businessName", "Business name *");
        AddLabeled("addressLine1", "Address", multiline: true);
        AddLabeled("city", "City");
        AddLabeled("state", "State");
        AddLabeled("pincode", "Pincode");
        AddLabeled("gstNumber", "GST number");
        AddLabeled("phone", "Phone");
        AddLabeled("email", "Email");

        // Admin section
        fieldsLayout.RowCount++;
        fieldsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        fieldsLayout.Controls.Add(SectionLabel("Administrator account"), 1, fieldsLayout.RowCount - 1);
        AddLabeled("adminUsername", "Username *");
        AddLabeled("adminDisplayName", "Display name");
        AddLabeled("adminPassword", "Password *", password: true);
        AddLabeled("confirmPassword", "Confirm password *", password: true);

        // ---- Scrollable body ----
        var body = AuthUiFx.MakeBody(26);
        var scroll = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = AuthUiFx.PageBg
        };
        AuthUiFx.Smooth(scroll);
        scroll.Controls.Add(fieldsLayout);
        fieldsLayout.Dock = DockStyle.Top;
        body.Controls.Add(scroll);

        var note = new Label
        {
            Text = "Registration starts a one-week Trial. Sign in with the account you create.",
            Dock = DockStyle.Bottom,
            AutoSize = false,
            Height = 84,
            TextAlign = ContentAlignment.TopLeft,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
            ForeColor = AuthUiFx.SubtleText,
            BackColor = AuthUiFx.PageBg,
            Padding = new Padding(18, 30, 8, 8)
        };

        // ---- Footer ----
        var footer = AuthUiFx.MakeFooter();

        var submit = new Button
        {
            Text = "Start trial",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Color.White,
            Padding = new Padding(12, 6, 12, 6)
        };
        var cancelBtn = new Button
        {
            Text = "Cancel",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            DialogResult = DialogResult.Cancel,
            Padding = new Padding(10, 6, 10, 6)
        };
        AuthUiFx.StylePrimary(submit);
        AuthUiFx.StyleGhost(cancelBtn);
        // Primary button gets extra spacing from Cancel.
        submit.Margin = new Padding(3, 3, 12, 3);

        // Captured by the click lambda; because the handler yields at the await, this flag makes
        // any click arriving mid-request return immediately.
        bool submitting = false;
        submit.Click += async (_, _) =>
        {
            if (submitting) return;
            var name = fields["businessName"].Text.Trim();
            var username = fields["adminUsername"].Text.Trim();
            // The password is deliberately not trimmed, so spaces count toward the length check
            // and must also appear in the confirmation.
            var password = fields["adminPassword"].Text;
            // Name and username are trimmed first, so an entry of only spaces, such as "   ",
            // counts as empty and is rejected.
            if (name.Length == 0 || username.Length == 0 || password.Length == 0)
            {
                MessageBox.Show(this, "Business name, username, and password are required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (password.Length < 6)
            {
                MessageBox.Show(this, "Password must contain at least 6 characters.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (password != fields["confirmPassword"].Text)
            {
                MessageBox.Show(this, "Passwords do not match.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            submitting = true;
            // Cancel is disabled too, so the dialog cannot be closed while the request is still
            // running.
            submit.Enabled = false;
            cancelBtn.Enabled = false;
            UseWaitCursor = true;
            ThemeEngine.ApplyLoadingOverlay(this, true, "Starting trial…");
            // The finally block restores the buttons, cursor, overlay and flag whether the request
            // succeeds, fails, or throws; a thrown exception is not caught here.
            try
            {
                // Optional fields are sent trimmed even when empty, and a blank display name falls
                // back to the username, e.g. username "owner1" with no display name sends "owner1"
                // for both.
                var res = await api.PostJsonAsync("/auth/business-registration-request", new
                {
                    businessName = name,
                    addressLine1 = fields["addressLine1"].Text.Trim(),
                    city = fields["city"].Text.Trim(),
                    state = fields["state"].Text.Trim(),
                    pincode = fields["pincode"].Text.Trim(),
                    gstNumber = fields["gstNumber"].Text.Trim(),
                    phone = fields["phone"].Text.Trim(),
                    email = fields["email"].Text.Trim(),
                    adminUsername = username,
                    adminDisplayName = fields["adminDisplayName"].Text.Trim().Length > 0
                        ? fields["adminDisplayName"].Text.Trim() : username,
                    adminPassword = password
                });
                // The server's own message is shown in both cases; only the caption and icon
                // change with Success.
                MessageBox.Show(this, res.Message, res.Success ? "Trial started" : "Error",
                    MessageBoxButtons.OK,
                    res.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                // Only success sets DialogResult, which closes a modal dialog; on failure the form
                // stays open so the user can correct the fields and retry.
                if (res.Success) DialogResult = DialogResult.OK;
            }
            finally
            {
                ThemeEngine.ApplyLoadingOverlay(this, false);
                UseWaitCursor = false;
                submit.Enabled = true;
                cancelBtn.Enabled = true;
                submitting = false;
            }
        };

        footer.Controls.Add(submit);
        footer.Controls.Add(cancelBtn);

        // Docking is laid out from the last-added control backward, so footer, header and note
        // claim their edges first and the Fill body, added first, gets the remaining space.
        Controls.Add(body);
        Controls.Add(note);
        Controls.Add(header);
        Controls.Add(footer);

        // Enter triggers submit and Escape triggers cancel, whose DialogResult.Cancel closes the
        // dialog.
        AcceptButton = submit;
        CancelButton = cancelBtn;
    }
}
