/*
 * Builds a borderless, topmost form at the bottom-right of the working area of the owner's screen.
 * It closes after ShowMs or when clicked. The timer is disposed both on its tick and when the form
 * closes, so closing it by a click still releases the timer.
 */
using Timer = System.Windows.Forms.Timer;

namespace PelleVo.UI.Helpers;

/// <summary>
/// A small toast above the taskbar corner for new alerts: the count and up to three titles. A
/// click opens the alerts; it closes itself after a few seconds.
/// </summary>
public static class AlertTrayToast
{
    private const int ShowMs = 8000;

    public static void ShowSummary(Form owner, int count, IReadOnlyList<string> titles, Action onClick)
    {
        var toast = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            ShowInTaskbar = false,
            TopMost = true,
            Size = new Size(320, 110),
            BackColor = Color.FromArgb(255, 250, 235),
            Text = $"Alerts ({count})"
        };
        // Shows the first three titles as bullets and, past three, a count of the rest: 5 titles
        // show three bullets and "(+2 more)".
        var text = new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10),
            Cursor = Cursors.Hand,
            Text = $"Alerts ({count})" + Environment.NewLine
                + string.Join(Environment.NewLine, titles.Take(3).Select(t => "• " + t))
                + (titles.Count > 3 ? Environment.NewLine + $"(+{titles.Count - 3} more)" : "")
        };
        // The toast closes before the callback runs, so it is gone by the time the alerts open.
        text.Click += (_, _) =>
        {
            toast.Close();
            onClick();
        };
        toast.Controls.Add(text);
        var area = Screen.FromControl(owner).WorkingArea;
        // The toast sits 12 pixels in from the right and bottom edges of the working area, which
        // leaves out the taskbar.
        toast.Location = new Point(area.Right - toast.Width - 12, area.Bottom - toast.Height - 12);
        var timer = new Timer { Interval = ShowMs };
        timer.Tick += (_, _) =>
        {
            timer.Dispose();
            toast.Close();
        };
        toast.FormClosed += (_, _) => timer.Dispose();
        toast.Show(owner);
        timer.Start();
    }
}
