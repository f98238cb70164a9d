namespace NoteRoost.ViewModels;

/// <summary>Canonical no-work Home editor's meaningful-text rule.</summary>
public static class NoWorkHomeInput
{
    /// <summary>
    /// True only when at least one character is not a control character. Null or empty gives false,
    /// "\r\n" gives false, and a single space gives true.
    /// </summary>
    public static bool IsMeaningfulTextInput(string text)
        => !string.IsNullOrEmpty(text) && text.Any(ch => !char.IsControl(ch));
}
