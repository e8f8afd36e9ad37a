/*
 * Shows a screen's help text in a modal, read-only, vertically scrolling text box with one Close
 * button that Enter and Escape also trigger; the form is built on each call and disposed once
 * closed.
 */
namespace PelleVo.UI.Dialogs;

/// <summary>A modal window with a screen's help text.</summary>
public static class ScreenHelpDialog
{
    public static void Show(IWin32Window owner, string title, string body)
    {
        using var form = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(560, 420),
            MinimizeBox = false,
            ShowInTaskbar = false
        };
        // Line breaks are first collapsed to LF and then expanded to CRLF, because a multiline
        // TextBox only starts a new line on CRLF.
        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White,
            Text = body.Replace("\r\n", "\n").Replace("\n", "\r\n")
        };
        var close = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 32, DialogResult = DialogResult.OK };
        form.Controls.Add(text);
        form.Controls.Add(close);
        form.AcceptButton = close;
        form.CancelButton = close;
        form.ShowDialog(owner);
    }
}
