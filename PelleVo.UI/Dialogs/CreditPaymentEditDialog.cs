using PelleVo.Services;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Dialogs;

/// <summary>Records a payment against an outstanding credit line: the amount (up to what is pending) and a reason.</summary>
public static class CreditPaymentEditDialog
{
    public static bool ShowEdit(IWin32Window owner, string title, decimal pending, out decimal amount, out string reason)
    {
        using var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(440, 200)
        };
        var lblPending = new Label { Text = "Outstanding: " + pending.ToString("N2"), Location = new Point(12, 12), Size = new Size(416, 20) };
        var lblAmount = new Label { Text = "Amount collected:", Location = new Point(12, 42), Size = new Size(130, 20) };
        var num = new NumericUpDown
        {
            Location = new Point(150, 40),
            Width = 140,
            DecimalPlaces = 2,
            Minimum = 0.01m,
            Maximum = Math.Max(0.01m, pending),
            Value = Math.Max(0.01m, pending),
            ThousandsSeparator = true
        };
        var lblReason = new Label { Text = "Reason:", Location = new Point(12, 74), Size = new Size(416, 20) };
        var text = new TextBox { Location = new Point(12, 96), Size = new Size(416, 50), Multiline = true };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(272, 160), Width = 75 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(353, 160), Width = 75 };
        form.Controls.AddRange(new Control[] { lblPending, lblAmount, num, lblReason, text, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        ThemeEngine.ApplyTheme(form, SessionContext.CurrentTheme);
        var done = form.ShowDialog(owner) == DialogResult.OK;
        amount = done ? num.Value : 0m;
        reason = done ? text.Text.Trim() : "";
        return done;
    }
}
