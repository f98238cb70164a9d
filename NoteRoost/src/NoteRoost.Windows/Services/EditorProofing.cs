/*
 * Sets WPF spell checking on a note editor from the note's spellcheck mode and reports the
 * effective state. WholeNote clears proofing exclusions and enables checking, and Off disables it.
 * Any other mode can re-tag exclusions first, then turns checking off when the proofed text is too
 * large.
 */
using System.Windows.Controls;
using Roost.Core.Models;

namespace NoteRoost.Services;

public static class EditorProofing
{
    public const int AutoLargeNoteThreshold = 100_000;

    public static EffectiveProofing Apply(RichTextBox editor, NoteSpellcheckMode mode, bool retag)
    {
        if (mode == NoteSpellcheckMode.WholeNote)
        {
            ProofingExclusion.Clear(editor.Document);
            SetEnabled(editor, true);
            return EffectiveProofing.WholeNote;
        }
        if (mode == NoteSpellcheckMode.Off) { SetEnabled(editor, false); return EffectiveProofing.Off; }
        if (retag) ProofingExclusion.ApplyTo(editor.Document);
        // Counts after any re-tagging. For example, 100,001 proofed characters give OffLargeNote,
        // while exactly 100,000 still give ProseOnly.
        var large = ProofingExclusion.CountProofedCharacters(editor.Document) > AutoLargeNoteThreshold;
        SetEnabled(editor, !large);
        return large ? EffectiveProofing.OffLargeNote : EffectiveProofing.ProseOnly;
    }

    public static bool ReclassifiesEdits(NoteSpellcheckMode mode) => mode == NoteSpellcheckMode.Auto;

    private static void SetEnabled(RichTextBox editor, bool enabled)
    {
        // Writes the property only when the value actually differs.
        if (SpellCheck.GetIsEnabled(editor) != enabled) SpellCheck.SetIsEnabled(editor, enabled);
    }
}
