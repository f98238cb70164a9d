/*
 * Saves a note backed by an external file and turns each non-success outcome into a user decision.
 * A normal save is tried first. On a conflict the user can reload from disk or force an overwrite;
 * on a missing file they can pick a new path through an injectable chooser or a save dialog; any
 * other outcome shows an error box. The result is true only when a write ends in Saved.
 */
using System.Windows;
using NoteRoost.ViewModels;

namespace NoteRoost.Services;

public static class ExternalFileSaveWorkflow
{
    public static async Task<bool> SaveAsync(
        GeneralNoteViewModel note,
        Window owner,
        IUserPromptService prompt,
        Func<string, string?>? chooseDestinationPath = null)
    {
        // Notes without a backing file are not handled here and report false.
        if (!note.IsExternalFileBacked)
        {
            return false;
        }

        // ConfigureAwait(true) resumes on the captured context, which the prompts and message
        // boxes that follow run on.
        var result = await note.SaveExternalFileAsync(force: false)
            .ConfigureAwait(true);
        switch (result.Outcome)
        {
            case ExternalFileSaveOutcome.Saved:
                return true;
            case ExternalFileSaveOutcome.Conflict:
                switch (prompt.ShowExternalFileConflict(note.ExternalFilePath))
                {
                    case ExternalFileConflictChoice.ReloadFromDisk:
                        // A reload never counts as a save, so false is returned whatever the
                        // reload did.
                        await note.ReloadExternalFileAsync().ConfigureAwait(true);
                        return false;
                    case ExternalFileConflictChoice.SaveAnyway:
                        var overwrite = await note.SaveExternalFileAsync(force: true)
                            .ConfigureAwait(true);
                        return overwrite.Outcome == ExternalFileSaveOutcome.Saved;
                    default:
                        return false;
                }
            case ExternalFileSaveOutcome.Missing:
                if (!prompt.ShowExternalFileMissing(note.ExternalFilePath))
                {
                    return false;
                }

                // The old file name is offered first; when the path yields none (null, or it ends
                // in a separator), the sanitized title plus ".md" is used instead.
                var suggestedName = Path.GetFileName(note.ExternalFilePath);
                if (string.IsNullOrEmpty(suggestedName))
                {
                    suggestedName = SanitizeFileName(note.DisplayTitle) + ".md";
                }

                // When a chooser is supplied, the dialog is never shown; a null path from either
                // one returns false without writing.
                var selectedPath = chooseDestinationPath is not null
                    ? chooseDestinationPath(suggestedName)
                    : ShowSaveFileDialog(owner, suggestedName);
                if (selectedPath is null)
                {
                    return false;
                }

                var saveAs = await note.SaveExternalFileAsAsync(selectedPath)
                    .ConfigureAwait(true);
                return saveAs.Outcome == ExternalFileSaveOutcome.Saved;
            // Any other outcome shows its own error message, or a generic one when it has none,
            // and returns false.
            default:
                MessageBox.Show(
                    owner,
                    result.ErrorMessage ?? "The file could not be saved.",
                    "Save",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
        }
    }

    private static string? ShowSaveFileDialog(Window owner, string suggestedName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Markdown File As",
            Filter = "Markdown|*.md",
            AddExtension = true,
            FileName = suggestedName
        };
        // ShowDialog returns bool?, so only an explicit true counts as a choice.
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Splits on invalid characters, drops empty pieces and joins with underscores, so "a/b:c"
    /// becomes "a_b_c" and "a//b" becomes "a_b"; leading and trailing invalid characters vanish. A
    /// blank result falls back to a fixed name.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = string.Join('_', value.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(sanitized) ? "ClingNote Note" : sanitized;
    }
}
