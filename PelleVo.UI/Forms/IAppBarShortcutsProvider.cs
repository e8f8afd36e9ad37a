/*
 * Lets a form supply its app-bar shortcut text and grouped shortcut help.
 */
using System.Collections.Generic;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Forms;

public interface IAppBarShortcutsProvider
{
    string AppBarShortcutsText { get; }

    IReadOnlyList<ShortcutHelpGroup> GetShortcutGroups();
}
