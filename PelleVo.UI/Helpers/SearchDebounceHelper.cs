using Timer = System.Windows.Forms.Timer;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Runs an action once typing in a search box has paused for the given delay; each keystroke
/// restarts the wait.
/// </summary>
public sealed class SearchDebounceHelper : IDisposable
{
    private readonly TextBox _box;
    private readonly Timer _timer;

    public SearchDebounceHelper(TextBox box, Action onSearch, int delayMs)
    {
        _box = box;
        _timer = new Timer { Interval = delayMs };
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            onSearch();
        };
        _box.TextChanged += OnTextChanged;
    }

    private void OnTextChanged(object? sender, EventArgs e)
    {
        _timer.Stop();
        _timer.Start();
    }

    public void Dispose()
    {
        _box.TextChanged -= OnTextChanged;
        _timer.Dispose();
    }
}
