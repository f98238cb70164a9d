/*
 * Holds one attached context's id, display name, captured executable and window title, and its
 * notes as an observable collection filled once at construction.
 */
using System.Collections.ObjectModel;
using NoteRoost.Services;

namespace NoteRoost.ViewModels;

public sealed class AttachedContextViewModel(
    Guid id,
    string displayName,
    string applicationExecutable,
    string capturedWindowTitle,
    IEnumerable<GeneralNoteViewModel> notes)
{
    public Guid Id { get; } = id;
    /// <summary>
    /// Null, empty or whitespace-only names are kept unchanged; any other name goes through
    /// NoteTitleSanitizer.CollapseForDisplay.
    /// </summary>
    public string DisplayName { get; } = string.IsNullOrWhiteSpace(displayName)
        ? displayName
        : NoteTitleSanitizer.CollapseForDisplay(displayName);
    public string ApplicationExecutable { get; } = applicationExecutable;
    public string CapturedWindowTitle { get; } = capturedWindowTitle;
    public ObservableCollection<GeneralNoteViewModel> Notes { get; } = new(notes);
}
