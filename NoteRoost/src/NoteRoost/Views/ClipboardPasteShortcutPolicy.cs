/*
 * Maps the held modifier keys to a paste mode: holding Shift pastes text only, and anything else
 * keeps source formatting.
 */
using System.Windows.Input;
using NoteRoost.Services;

namespace NoteRoost.Views;

public static class ClipboardPasteShortcutPolicy
{
    public static PasteMode Resolve(ModifierKeys modifiers)
    {
        return (modifiers & ModifierKeys.Shift) != 0
            ? PasteMode.KeepTextOnly
            : PasteMode.KeepSourceFormatting;
    }
}
