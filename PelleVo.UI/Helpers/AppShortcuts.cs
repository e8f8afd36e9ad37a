/*
 * Binds keys on a form to actions for list and report screens, and supplies fixed button captions
 * and a tooltip. Attach turns on KeyPreview and adds one KeyDown handler. That handler runs the
 * first binding whose key and modifiers match exactly and whose CanExecute is absent or true. It
 * then marks the key handled so the focused control does not also receive it.
 */
using System.Windows.Forms;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Standard ERP keyboard shortcuts for list/report screens.
/// Labels on buttons intentionally omit inline shortcut hints (hover tooltips / help cover that).
/// </summary>
public static class AppShortcuts
{
    public const Keys ReloadKey = Keys.F5;
    public const Keys AddKey = Keys.N;
    public const Keys PrintKey = Keys.P;
    public const Keys ClearKey = Keys.L;
    public const Keys ExportCsvKey = Keys.C;
    public const Keys ExportExcelKey = Keys.X;

    public sealed class ShortcutBinding
    {
        public required Keys KeyCode { get; init; }
        public Keys Modifiers { get; init; }
        public required Action Execute { get; init; }
        public Func<bool>? CanExecute { get; init; }

        public bool Matches(KeyEventArgs e)
        {
            if (e.KeyCode != KeyCode)
                return false;
            // Modifiers must match exactly, so N alone and Ctrl+N are separate bindings.
            var wantCtrl = (Modifiers & Keys.Control) != 0;
            var wantShift = (Modifiers & Keys.Shift) != 0;
            var wantAlt = (Modifiers & Keys.Alt) != 0;
            return e.Control == wantCtrl && e.Shift == wantShift && e.Alt == wantAlt;
        }
    }

    /// <summary>
    /// Returns the caption unchanged and ignores shortcutDisplay.
    /// </summary>
    public static string WithShortcut(string caption, string shortcutDisplay) => caption;

    public static string ReloadLabel => "Reload";
    public static string AddLabel => "Add";
    public static string ClearLabel => "Clear";
    public static string ExportCsvLabel => "Export CSV";
    public static string ExportExcelLabel => "Export Excel";
    public static string PrintToolTip => "Print (Ctrl+P)";

    public static void Attach(Form form, params IEnumerable<ShortcutBinding> bindings)
    {
        // Copied once so the handler walks a fixed list; with no bindings the form is left
        // untouched.
        var list = bindings.ToList();
        if (list.Count == 0)
            return;

        form.KeyPreview = true;
        form.KeyDown += (_, e) =>
        {
            foreach (var binding in list)
            {
                if (!binding.Matches(e))
                    continue;
                // A null CanExecute counts as enabled, and a false result lets later bindings for
                // the same key be tried.
                if (binding.CanExecute?.Invoke() == false)
                    continue;
                e.Handled = true;
                e.SuppressKeyPress = true;
                binding.Execute();
                return;
            }
        };
    }
}
