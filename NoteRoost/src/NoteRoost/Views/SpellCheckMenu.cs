/*
 * CreatePlaceholder gives the menu item one default entry and attaches the caller's SubmenuOpened
 * handler. Populate clears the items and adds three checkable mode entries, each reporting its
 * mode through the caller's callback.
 */
using Roost.Core.Models;
using System.Windows;
using System.Windows.Controls;
using NoteRoost.Services;

namespace NoteRoost.Views;

/// <summary>The per-note Spell Check submenu.</summary>
public static class SpellCheckMenu
{
    public const string Header = "Spell Check";

    /// <summary>(Re)builds the submenu for the current note, clearing any previous items first.</summary>
    public static void Populate(MenuItem parent, NoteSpellcheckMode current, EffectiveProofing effective, System.Action<NoteSpellcheckMode> choose)
    {
        parent.Items.Clear();

        // The Auto label shows a paused state only when effective proofing reports a large note;
        // every other effective state keeps the plain label.
        var autoHeader = effective == EffectiveProofing.OffLargeNote ? "Auto (paused: large note)" : "Auto (skip code)";
        parent.Items.Add(Item(autoHeader, NoteSpellcheckMode.Auto, current, choose, "Check prose, skip code. Pauses on very large notes to keep typing responsive."));
        parent.Items.Add(Item("On", NoteSpellcheckMode.WholeNote, current, choose, "Check the whole note, including code, at any size."));
        parent.Items.Add(Item("Off", NoteSpellcheckMode.Off, current, choose, "Don't check spelling in this note."));
    }

    /// <summary>Placeholder submenu holding a single default entry until it is populated.</summary>
    public static MenuItem CreatePlaceholder(RoutedEventHandler submenuOpened)
    {
        // The single child entry makes this item act as a submenu, so SubmenuOpened can fire
        // before any real items exist.
        var item = new MenuItem { Header = Header, Items = { new MenuItem { Header = "Auto (skip code)" } } };
        item.SubmenuOpened += submenuOpened;
        return item;
    }

    private static MenuItem Item(string header, NoteSpellcheckMode mode, NoteSpellcheckMode current, System.Action<NoteSpellcheckMode> choose, string tooltip)
    {
        var item = new MenuItem
        {
            Header = header,
            IsCheckable = true,
            IsChecked = mode == current,
            ToolTip = tooltip,
            Tag = mode
        };
        item.Click += (_, _) => choose(mode);
        return item;
    }
}
