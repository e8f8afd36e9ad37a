using System.Reflection;
using Xunit;

namespace PelleVo.Tests;

/// <summary>
/// Runs test bodies on one Windows Forms thread with a message loop, the way the program runs its
/// screens, and answers the modal windows they open.
/// </summary>
public static class Ui
{
    private static readonly Lazy<SynchronizationContext> Context = new(() =>
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    public static void Run(Func<Task> body, int timeoutSeconds = 90)
    {
        var done = new TaskCompletionSource<bool>();
        Context.Value.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        }, null);
        var finished = Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))).Result == done.Task;
        var open = finished ? "" : OpenWindows();
        CloseAll();
        Assert.True(finished, "The UI test did not finish in time; open windows: " + open);
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Closes every window a test left open, a modal one first by ending its loop (a window Mono
    /// shows modally disables the others), so that the next test starts on a free UI thread.
    /// </summary>
    private static void CloseAll()
    {
        var closed = new TaskCompletionSource<bool>();
        Context.Value.Post(async _ =>
        {
            for (var end = Environment.TickCount + 30000; Environment.TickCount < end; await Task.Delay(100))
            {
                var open = Application.OpenForms.Cast<Form>().ToList();
                var modal = open.Where(f => f.Modal && f.Visible).ToList();
                if (open.Count == 0)
                    break;
                foreach (var form in modal)
                {
                    form.DialogResult = DialogResult.Cancel;
                    Ended(form);
                }
                if (modal.Count == 0)
                    open.ForEach(f => f.Dispose());
            }
            closed.TrySetResult(true);
        }, null);
        closed.Task.Wait(TimeSpan.FromSeconds(40));
    }

    /// <summary>The open windows, read from the test thread while the UI thread may still change them.</summary>
    private static string OpenWindows()
    {
        try
        {
            return string.Join(", ", Application.OpenForms.Cast<Form>().ToList().Select(f => $"{f.GetType().Name} \"{f.Text}\""));
        }
        catch (InvalidOperationException)
        {
            return "(changing)";
        }
    }

    /// <summary>
    /// Shows the main window at a desktop's size, as its Maximized state does under a window
    /// manager; Xvfb has none, and Mono lays screens out in a 300-pixel window recursively until
    /// the stack runs out.
    /// </summary>
    public static void ShowMain(Form main)
    {
        main.WindowState = FormWindowState.Normal;
        main.Bounds = new Rectangle(0, 0, 1560, 960);
        main.Show();
    }

    /// <summary>Waits, letting the message loop run, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, string what, int timeoutMs = 60000)
    {
        var end = Environment.TickCount + timeoutMs;
        while (!condition())
        {
            Assert.True(Environment.TickCount < end, "Timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Watches for the next window titled <paramref name="title"/> (not a message box) and runs
    /// <paramref name="answer"/> on it once it shows; works for modal windows, whose loop blocks
    /// the code that opened them.
    /// </summary>
    public static Dialog Expect(string title, Action<Form> answer) =>
        Expect(f => f.Text == title && !IsMessageBox(f), answer);

    /// <summary>Answers the next message box with <paramref name="result"/> and keeps its text.</summary>
    public static Dialog ExpectMessage(DialogResult result = DialogResult.OK)
    {
        var dialog = new Dialog();
        Form? box = null;
        _ = Watch(() =>
        {
            box ??= Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && IsMessageBox(f) && f.DialogResult == DialogResult.None);
            if (box == null)
                return false;
            dialog.Message ??= MessageOf(box);
            dialog.Seen = true;
            if (box.Visible)
                box.DialogResult = result;
            return Ended(box);
        });
        return dialog;
    }

    /// <summary>
    /// Answers the first matching window once it has settled (Mono holds back timers in a modal
    /// window that has not finished loading), then waits until its modal loop has ended.
    /// </summary>
    public static Dialog Expect(Func<Form, bool> match, Action<Form> answer)
    {
        var dialog = new Dialog();
        Form? window = null;
        var settled = 0;
        _ = Watch(() =>
        {
            window ??= Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.DialogResult == DialogResult.None && match(f));
            if (window == null || ++settled < 4)
                return false;
            if (!dialog.Seen)
            {
                dialog.Seen = true;
                dialog.Message = MessageOf(window);
                answer(window);
            }
            return !window.Visible || window.DialogResult != DialogResult.None ? Ended(window) : !window.Modal;
        });
        return dialog;
    }

    /// <summary>
    /// True once a closed modal window's loop has ended; until then the shown windows are repainted,
    /// since Mono's modal loop notices it was closed only on its next window message.
    /// </summary>
    private static bool Ended(Form window)
    {
        if (!window.Modal || window.IsDisposed)
            return true;
        // Given again: Mono's modal loop can miss a result set while the window was still settling.
        if (window.Visible && window.DialogResult != DialogResult.None)
            window.DialogResult = window.DialogResult;
        foreach (var shown in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f != window))
            shown.Invalidate();
        return false;
    }

    /// <summary>Runs <paramref name="step"/> on the UI thread every 100 ms until it returns true (at most 60 s).</summary>
    private static async Task Watch(Func<bool> step)
    {
        for (var end = Environment.TickCount + 60000; Environment.TickCount < end;)
        {
            await Task.Delay(100);
            if (step())
                return;
        }
    }

    private static bool IsMessageBox(Form form) => form.GetType().Name == "MessageBoxForm";

    private static string? MessageOf(Form form) =>
        form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;

    /// <summary>Raises a control's own key handling, as a key press on it would.</summary>
    public static void Key(Control control, Keys key) => Invoke(control, "OnKeyDown", new KeyEventArgs(key));

    /// <summary>Raises a protected On… method of a control, as the control does on user input.</summary>
    public static void Invoke(Control control, string method, EventArgs args) =>
        control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { args.GetType() }, null)!
            .Invoke(control, new object[] { args });

    /// <summary>Closes a message box or dialog with the given result.</summary>
    public static void Close(Form form, DialogResult result) => form.DialogResult = result;

    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All<T>(root).First(c => match?.Invoke(c) ?? true);

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            if (child is T hit)
                yield return hit;
            foreach (var inner in All<T>(child))
                yield return inner;
        }
    }

    /// <summary>A value a form or control keeps in a private field (the real control the user drives).</summary>
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>Every menu item of a menu, its submenus' items included.</summary>
    public static IEnumerable<ToolStripMenuItem> MenuItems(ToolStripItemCollection items) =>
        items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(MenuItems(i.DropDownItems)));

    public static Button Button(Control root, string text) => Find<Button>(root, b => b.Text == text);

    /// <summary>Runs a step of a test under another culture, then puts the test's culture back (the UI thread is shared).</summary>
    public static async Task InCultureAsync(string name, Func<Task> step)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(name);
        try
        {
            await step();
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>A dialog's (or a box's) filling body ends where its bottom-docked footer starts, not behind it.</summary>
    public static void AssertBodyAboveFooter(Control box) =>
        Assert.Equal(box.Controls.Cast<Control>().Single(c => c.Dock == DockStyle.Bottom).Top, box.Controls.Cast<Control>().Single(c => c.Dock == DockStyle.Fill).Bottom);

    public sealed class Dialog
    {
        public bool Seen { get; set; }
        public string? Message { get; set; }
    }
}
