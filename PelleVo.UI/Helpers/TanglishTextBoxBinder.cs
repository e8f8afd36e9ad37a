using System.Runtime.CompilerServices;
using PelleVo.UI.Helpers.Tanglish;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Tamil typing in a name box: while the check box is ticked, the English (Tanglish) spelling
/// typed in the box is kept and the box shows its Tamil transliteration once the box is left or
/// the box is ticked. Unticking puts the English spelling back.
/// </summary>
public static class TanglishTextBoxBinder
{
    private sealed class State
    {
        public string Roman = "";
    }

    private static readonly ConditionalWeakTable<TextBox, State> States = new();

    public static void Attach(TextBox box, CheckBox check)
    {
        var state = States.GetValue(box, _ => new State());
        box.Leave += (_, _) =>
        {
            if (check.Checked)
                Convert(box, state);
        };
        check.CheckedChanged += (_, _) =>
        {
            if (check.Checked)
                Convert(box, state);
            else if (state.Roman.Length > 0)
                box.Text = state.Roman;
        };
    }

    /// <summary>Sets both spellings of a saved name: the English one kept, the Tamil one shown.</summary>
    public static void SeedNames(TextBox box, string roman, string name)
    {
        States.GetValue(box, _ => new State()).Roman = roman ?? "";
        box.Text = name ?? "";
    }

    /// <summary>
    /// The name to save, its English spelling and whether Tamil is on. With Tamil off both names
    /// are the text in the box.
    /// </summary>
    public static (string Name, string Thanglish, bool Tamil) ResolveSavedNames(TextBox box, CheckBox check)
    {
        if (!check.Checked)
            return (box.Text, box.Text, false);
        var state = States.GetValue(box, _ => new State());
        Convert(box, state);
        return (box.Text, state.Roman.Length > 0 ? state.Roman : box.Text, true);
    }

    /// <summary>Text that still holds English letters becomes the kept spelling and is shown in Tamil.</summary>
    private static void Convert(TextBox box, State state)
    {
        if (!box.Text.Any(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z'))
            return;
        state.Roman = box.Text.Trim();
        box.Text = OfflineTamilTransliterator.Transliterate(state.Roman);
    }
}
