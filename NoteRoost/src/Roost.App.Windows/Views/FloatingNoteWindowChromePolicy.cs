namespace NoteRoost.Views;

public static class FloatingNoteWindowChromePolicy
{
    public const int WmSysCommand = 0x0112;
    public const int WmNcLeftButtonDoubleClick = 0x00A3;
    public const int ScMaximize = 0xF030;
    public const double ResizeBorderThickness = 6;
    /// <summary>
    /// Title single clicks must never begin rename editing directly.
    /// </summary>
    public const bool OrdinaryTitleClickBeginsRename = false;
    /// <summary>The small rename button remains the only direct rename entry point.</summary>
    public const bool RenameButtonBeginsRename = true;

    /// <summary>
    /// The low four bits of an SC_ command are used by the system, so wParam is masked before
    /// comparing. Title double clicks and maximize commands are both swallowed.
    /// </summary>
    public static bool ShouldSuppressNativeMessage(int message, nint wParam) =>
        message == WmNcLeftButtonDoubleClick
        || (message == WmSysCommand && (wParam & 0xFFF0) == ScMaximize);

    /// <summary>
    /// Lock prevents repositioning by dragging the header.
    /// </summary>
    public static bool CanBeginHeaderDrag(bool positionLocked) => !positionLocked;
}
