namespace NoteRoost.Views;

/// <summary>Why the formatting indicators may need a refresh.</summary>
public enum FormattingRefreshCause
{
    SelectionChanged,
    Edit,
    Mode,
    Activation,
    DocumentLoaded,
    FormattingApplied
}
