namespace PelleVo.UI.Helpers;

/// <summary>Asks for a reason in a small modal box; returns the trimmed text, or "" when cancelled.</summary>
public static class ReasonPromptDialog
{
    public static string Prompt(IWin32Window owner, string title, string prompt = "Reason:")
    {
        using var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(440, 150)
        };
        var label = new Label { Text = prompt, Location = new Point(12, 12), Size = new Size(416, 20) };
        // AcceptsReturn stays off, so Enter in this multi-line box presses OK.
        var text = new TextBox { Location = new Point(12, 36), Size = new Size(416, 56), Multiline = true };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(272, 108), Width = 75 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(353, 108), Width = 75 };
        form.Controls.AddRange(new Control[] { label, text, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // A cancel and an OK with blank text both return "", so callers cannot tell them apart.
        return form.ShowDialog(owner) == DialogResult.OK ? text.Text.Trim() : "";
    }
}
