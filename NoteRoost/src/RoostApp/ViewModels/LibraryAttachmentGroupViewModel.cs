/*
 * Builds one expandable group of attached-note rows for a single context, turning the raw
 * executable path into a display name and reporting each real expansion change to an optional
 * callback keyed by the context id.
 */
using System.Collections.ObjectModel;

namespace NoteRoost.ViewModels;

/// <summary>Groups extracted attached-note rows under their app/title context.</summary>
public sealed class LibraryAttachmentGroupViewModel : ObservableObject
{
    public LibraryAttachmentGroupViewModel(
        Guid contextId,
        string displayName,
        string applicationExecutable,
        IEnumerable<LibraryNoteItemViewModel> notes,
        bool isExpanded = false,
        Action<Guid, bool>? expansionChanged = null)
    {
        ContextId = contextId;
        DisplayName = displayName;
        ApplicationName = FriendlyApplicationName(applicationExecutable);
        Notes = new ObservableCollection<LibraryNoteItemViewModel>(notes);
        // Set directly so construction never fires the callback; afterwards IsExpanded invokes it
        // only when SetProperty reports a real change.
        _isExpanded = isExpanded;
        _expansionChanged = expansionChanged;
    }

    public Guid ContextId { get; }
    public string DisplayName { get; }
    public string ApplicationName { get; }
    public ObservableCollection<LibraryNoteItemViewModel> Notes { get; }

    public int NoteCount => Notes.Count;

    /// <summary>
    /// Recomputed from Notes.Count on each read, singular only at exactly one, e.g. "Tool · 1 note"
    /// versus "Tool · 3 notes".
    /// </summary>
    public string Summary => $"{ApplicationName} · {NoteCount} {(NoteCount == 1 ? "note" : "notes")}";

    private bool _isExpanded;
    private readonly Action<Guid, bool>? _expansionChanged;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value))
                _expansionChanged?.Invoke(ContextId, value);
        }
    }

    /// <summary>
    /// Strips directory and extension, returns "Application" for null, empty or blank names, maps a
    /// few known names case-insensitively, and otherwise keeps the original casing, e.g.
    /// "C:\Tools\MyTool.exe" gives "MyTool".
    /// </summary>
    internal static string FriendlyApplicationName(string executable)
    {
        var name = Path.GetFileNameWithoutExtension(executable ?? string.Empty);
        if (string.IsNullOrWhiteSpace(name))
            return "Application";

        return name.ToLowerInvariant() switch
        {
            "pbidesktop" => "Power BI",
            "excel" => "Excel",
            "winword" => "Word",
            "powerpnt" => "PowerPoint",
            "code" => "Visual Studio Code",
            "chrome" => "Chrome",
            "msedge" => "Microsoft Edge",
            _ => name
        };
    }
}
