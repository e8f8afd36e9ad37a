/*
 * Counts overlapping API calls and shows a wait overlay through FormBusy on the chosen form,
 * hiding it only after the last counted call ends. Begin runs its work on the UI thread, through
 * the first open form when that form reports InvokeRequired. It bumps the shared count and shows
 * the overlay at once for writes or arms a 600 ms timer for reads. Disposing the returned scope
 * runs End the same way; End decrements the count and arms a 180 ms hide timer. If someone else
 * already has the overlay up, Begin returns a no-op scope.
 */
using System.Runtime.CompilerServices;
using Timer = System.Windows.Forms.Timer;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Wait overlay for API calls.
/// Overlapping requests are counted so the overlay stays until the last one ends.
/// </summary>
internal static class ApiRequestBusy
{
    /// <summary>Read operations may finish quickly.</summary>
    private const int ReadShowDelayMs = 600;

    /// <summary>
    /// Returned when nothing was counted, so disposing it never decrements another caller's count.
    /// </summary>
    private sealed class Empty : IDisposable
    {
        public static readonly Empty Instance = new();
        public void Dispose()
        {
        }
    }

    private sealed class Scope : IDisposable
    {
        private int _done;
        public void Dispose()
        {
            // A second Dispose of the same scope is a no-op, so each scope decrements the count at
            // most once.
            if (Interlocked.Exchange(ref _done, 1) == 1)
                return;
            var form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (form != null && !form.IsDisposed && form.InvokeRequired)
                form.BeginInvoke(End);
            else
                End();
        }
    }

    private static int _count;
    private static bool _weEntered;
    private static Form? _form;
    private static Form? _pendingForm;
    private static Timer? _hide;
    private static Timer? _show;

    /// <summary>Show Wait overlay for writes/lookup reloads.</summary>
    public static IDisposable Begin() => Begin(isRead: false);

    /// <summary>Delay Wait overlay for reads so fast responses do not flash.</summary>
    public static IDisposable Begin(bool isRead)
    {
        // Stays the no-op scope unless Start counts this call; Invoke is synchronous, so the value
        // Start assigns is set before the return.
        IDisposable scope = Empty.Instance;
        void Start()
        {
            var form = ResolveForm();
            if (form is null || form.IsDisposed)
                return;
            _hide?.Stop();
            // The overlay is already showing but was entered elsewhere, so this call neither
            // counts nor shows anything.
            if (FormBusy.IsShowing(form) && !_weEntered)
                return;

            _count++;
            if (!_weEntered)
            {
                if (isRead)
                    ScheduleShow(form);
                else
                    ShowNow(form);
            }
            scope = new Scope();
        }

        // Begin() may be called on API worker threads and uses shared state,
        // so run it on the UI thread instead of mutating state off-thread.
        var anchor = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
        if (anchor is not null && !anchor.IsDisposed && anchor.InvokeRequired)
            anchor.Invoke(Start);
        else
            Start();
        return scope;
    }

    private static void ShowNow(Form form)
    {
        _show?.Stop();
        _pendingForm = null;
        FormBusy.Enter(form, "Please wait…", true);
        _weEntered = true;
        _form = form;
    }

    private static void ScheduleShow(Form form)
    {
        // The first pending form wins, and a timer that is already running is not restarted by
        // later reads.
        if (_pendingForm == null)
            _pendingForm = form;
        _show ??= new Timer { Interval = ReadShowDelayMs };
        // Removing and then re-adding keeps exactly one ShowTick handler, however often this runs.
        _show.Tick -= ShowTick;
        _show.Tick += ShowTick;
        if (!_show.Enabled)
            _show.Start();
    }

    private static void ShowTick(object? sender, EventArgs e)
    {
        _show?.Stop();
        var form = _pendingForm;
        _pendingForm = null;
        // Showing is skipped if every call already ended, the overlay is already ours, or the
        // target form is gone or already busy.
        if (_count <= 0 || _weEntered || form == null || form.IsDisposed || FormBusy.IsShowing(form))
            return;
        ShowNow(form);
    }

    private static void End()
    {
        if (_count > 0)
            _count--;
        if (_count > 0)
            return;
        // Only a delayed read was pending, so it is cancelled rather than hidden.
        if (!_weEntered)
        {
            _show?.Stop();
            _pendingForm = null;
            return;
        }
        if (_form == null)
            return;

        _hide ??= new Timer { Interval = 180 };
        _hide.Tick -= HideTick;
        _hide.Tick += HideTick;
        // Stop then Start restarts the 180 ms countdown; a Begin within that window stops the
        // timer, so the overlay stays up.
        _hide.Stop();
        _hide.Start();
    }

    private static void HideTick(object? sender, EventArgs e)
    {
        _hide?.Stop();
        if (_count > 0 || !_weEntered || _form == null || _form.IsDisposed)
        {
            // The form was disposed, so all state is reset for the next call.
            if (_form is { IsDisposed: true })
            {
                _weEntered = false;
                _form = null;
                _count = 0;
            }
            return;
        }
        var form = _form;
        _weEntered = false;
        _form = null;
        FormBusy.Exit(form);
    }

    /// <summary>Hosted child forms first, then ActiveForm / top-level fallbacks.</summary>
    private static Form? ResolveForm()
    {
        // Without a usable active form, the last visible, non-disposed top-level form in OpenForms
        // is used.
        var active = Form.ActiveForm;
        if (active is null || active.IsDisposed)
        {
            foreach (Form form in Application.OpenForms)
            {
                if (!form.IsDisposed && form.Visible && form.TopLevel)
                    active = form;
            }
        }
        if (active is null || active.IsDisposed)
            return null;

        // Prefers a hosted child that already shows an overlay, then an active form that already
        // shows one, and otherwise the hosted child if there is one.
        var hosted = FindHosted(active);
        if (hosted is not null && FormBusy.IsShowing(hosted))
            return hosted;
        if (FormBusy.IsShowing(active))
            return active;
        return hosted ?? active;
    }

    private static Form? FindHosted(Control parent)
    {
        // Depth-first search; the last visible hosted form wins, and a descendant overrides its
        // ancestor.
        Form? found = null;
        foreach (Control child in parent.Controls)
        {
            if (child is Form { Visible: true, IsDisposed: false } form)
                found = form;
            var deeper = FindHosted(child);
            if (deeper is not null)
                found = deeper;
        }
        return found;
    }
}
