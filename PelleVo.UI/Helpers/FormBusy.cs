/*
 * Shows a busy logo window over a form and counts nested Enter/Exit calls per form, so the window
 * hides only when the outermost caller exits.
 */
namespace PelleVo.UI.Helpers;

internal static class FormBusy
{
    /// <summary>
    /// A ConditionalWeakTable does not keep a form alive, so a disposed form's counter and window
    /// do not pin it in memory.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Form, Depth> Active = new();

    public static void Enter(Form form, string message = "Loading…", bool useLogo = true, bool block = false, bool blockInput = false, bool lockForm = false, bool isPrimary = false, bool withProgressBar = false)
    {
        if (form.IsDisposed)
            return;

        var depth = Active.GetOrCreateValue(form);
        depth.Count++;
        // Each form reuses one window, created on its first Enter.
        depth.Logo ??= new LogoBusyWindow();
        depth.Logo.ShowOver(form, message);
    }

    public static bool IsShowing(Form form) =>
        Active.TryGetValue(form, out var d) && d.Count > 0;

    public static void Exit(Form form)
    {
        // An Exit without a matching Enter is ignored, so the count never goes below zero.
        if (!Active.TryGetValue(form, out var depth) || depth.Count <= 0)
            return;

        depth.Count--;
        if (depth.Count > 0)
            return;

        depth.Logo?.HideBusy();
    }

    private sealed class Depth
    {
        public int Count;
        public LogoBusyWindow? Logo;
    }
}
