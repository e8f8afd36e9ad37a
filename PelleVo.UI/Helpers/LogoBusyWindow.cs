namespace PelleVo.UI.Helpers;

/// <summary>
/// The wait overlay behind <see cref="FormBusy"/>: a small borderless window with the app name and a
/// message, centred over the busy form. It is hidden, not closed, so it can be shown again.
/// </summary>
internal sealed class LogoBusyWindow : Form
{
    private readonly Label _message = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("Segoe UI", 10f)
    };

    public LogoBusyWindow()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        Size = new Size(260, 90);
        BackColor = Color.White;
        Padding = new Padding(8);
        var title = new Label
        {
            Dock = DockStyle.Top,
            Height = 30,
            Text = AppConstants.AppName,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            ForeColor = Color.FromArgb(13, 77, 156)
        };
        Controls.Add(_message);
        Controls.Add(title);
    }

    public void ShowOver(Form owner, string message)
    {
        _message.Text = message;
        var bounds = owner.Visible ? owner.Bounds : Screen.PrimaryScreen.WorkingArea;
        Location = new Point(bounds.Left + (bounds.Width - Width) / 2, bounds.Top + (bounds.Height - Height) / 2);
        if (!Visible && owner.Visible)
            Show(owner);
        Refresh();
    }

    public void HideBusy() => Hide();
}
