/*
 * Tracks one floating window per note id and, alongside it, a visibility mode that records why the
 * window is showing. Open creates or focuses a window in a user-chosen mode, while ShowAutomatic
 * and HideAutomatic handle context-driven showing without stealing focus. The mode decides the
 * Topmost value and whether an automatic hide applies. A window's Closed handler removes both of
 * its entries, so IsOpen goes false after any close.
 */
using System.Windows;
using NoteRoost.ViewModels;
using NoteRoost.Views;
using Roost.Data.Repositories;
using Roost.Windows.Placement;

namespace NoteRoost.Services;

public interface INoteWindowManager
{
    bool IsOpen(Guid noteId);
    void Open(GeneralNoteViewModel note);
    void ShowAutomatic(GeneralNoteViewModel note);
    void HideAutomatic(Guid noteId);
    void MakeGeneral(Guid noteId);
    void ApplyPresentation(GeneralNoteViewModel note);
    void Activate(Guid noteId);
    void CaptureCurrentPlacement(Guid noteId);
    void CloseForDelete(Guid noteId);
    void CloseAllForShutdown();
}

public sealed class NoteWindowManager : INoteWindowManager
{
    private readonly INotePlacementService _placementService;
    /// <summary>
    /// Both dictionaries are keyed by note id. Entries are added together and removed together by
    /// the Closed handler.
    /// </summary>
    private readonly Dictionary<Guid, FloatingNoteWindow> _windows = new();
    private readonly Dictionary<Guid, WindowVisibilityMode> _modes = new();

    public NoteWindowManager(INotePlacementService placementService)
    {
        _placementService = placementService ?? throw new ArgumentNullException(nameof(placementService));
    }

    public bool IsOpen(Guid noteId) => _windows.ContainsKey(noteId);

    public void CaptureCurrentPlacement(Guid noteId)
    {
        if (_windows.TryGetValue(noteId, out var window))
        {
            window.CaptureCurrentBounds();
        }
    }

    public void Open(GeneralNoteViewModel note)
    {
        // An already-open note is not given a second window. Its mode is recomputed from the
        // note's current state and the window is brought forward.
        if (_windows.TryGetValue(note.Id, out var existing))
        {
            _modes[note.Id] = GetManualMode(note);
            existing.SetCurrentValue(System.Windows.Window.TopmostProperty, note.AlwaysOnTop);
            existing.ApplyPresentation();
            Activate(note.Id);
            return;
        }

        var placement = _placementService.Restore(note.SnapshotPlacement(), note.SnapshotDisplaySettings());
        var window = new FloatingNoteWindow(note, placement, _placementService);
        // Removing both entries here keeps the two dictionaries in step, whoever closes the
        // window.
        window.Closed += (_, _) =>
        {
            _windows.Remove(note.Id);
            _modes.Remove(note.Id);
        };
        _windows.Add(note.Id, window);
        _modes[note.Id] = GetManualMode(note);
        window.Show();
        window.Activate();
    }

    public void ShowAutomatic(GeneralNoteViewModel note)
    {
        if (!_windows.TryGetValue(note.Id, out var window))
        {
            // A contextual open shows the note at its restored placement
            // without taking focus from the active application.
            var placement = _placementService.Restore(note.SnapshotPlacement(), note.SnapshotDisplaySettings());
            window = new FloatingNoteWindow(note, placement, _placementService)
            {
                ShowActivated = false,
            };
            window.Closed += (_, _) =>
            {
                _windows.Remove(note.Id);
                _modes.Remove(note.Id);
            };
            _windows.Add(note.Id, window);
            _modes[note.Id] = WindowVisibilityMode.AutomaticAttached;
            window.SetCurrentValue(System.Windows.Window.TopmostProperty, true);
            window.Show();
            return;
        }

        // A window opened by the user in ManualPreview keeps that mode. Its Topmost value follows
        // the note's own setting instead of being forced on.
        if (_modes.GetValueOrDefault(note.Id) == WindowVisibilityMode.ManualPreview)
        {
            // A visible manual preview belongs to the user; never convert it into
            // an attached window when its containing application also has focus.
            window.SetCurrentValue(System.Windows.Window.TopmostProperty, note.AlwaysOnTop);
            if (!window.IsVisible)
            {
                window.Show();
            }

            window.ApplyPresentation();
            return;
        }

        // Any other existing mode, including General, becomes AutomaticAttached, and the window is
        // forced topmost.
        _modes[note.Id] = WindowVisibilityMode.AutomaticAttached;
        window.SetCurrentValue(System.Windows.Window.TopmostProperty, true);
        if (!window.IsVisible)
        {
            window.Show();
        }

        window.ApplyPresentation();
    }

    public void HideAutomatic(Guid noteId)
    {
        // Only AutomaticAttached and ManualPreview windows are hidden. General and DesktopPinned
        // windows stay visible. A hidden window stays registered, so a later ShowAutomatic reuses
        // it.
        if (!_windows.TryGetValue(noteId, out var window) ||
            !_modes.TryGetValue(noteId, out var mode) ||
            mode is not WindowVisibilityMode.AutomaticAttached and not WindowVisibilityMode.ManualPreview)
        {
            return;
        }

        // Pending edits are flushed before hiding, and Topmost is cleared so a hidden window is
        // not left topmost.
        window.FlushPendingEditorChanges();
        window.SetCurrentValue(System.Windows.Window.TopmostProperty, false);
        window.Hide();
    }

    public void MakeGeneral(Guid noteId)
    {
        if (!_windows.TryGetValue(noteId, out var window))
        {
            return;
        }

        _modes[noteId] = WindowVisibilityMode.General;
        if (window.DataContext is GeneralNoteViewModel note)
        {
            window.SetCurrentValue(System.Windows.Window.TopmostProperty, note.AlwaysOnTop);
        }

        if (!window.IsVisible)
        {
            window.Show();
        }
    }

    public void ApplyPresentation(GeneralNoteViewModel note)
    {
        if (!_windows.TryGetValue(note.Id, out var window))
        {
            return;
        }

        // Pinning always wins. For example, an AutomaticAttached note that becomes pinned switches
        // to DesktopPinned and loses forced topmost. Leaving the pinned state recomputes the mode
        // from the attachment flags, and combinations not listed keep their mode.
        if (note.IsPinnedToDesktop)
        {
            _modes[note.Id] = WindowVisibilityMode.DesktopPinned;
        }
        else if (_modes.GetValueOrDefault(note.Id) == WindowVisibilityMode.DesktopPinned)
        {
            _modes[note.Id] = note.IsAttached
                ? note.AutoShowWithContext ? WindowVisibilityMode.AutomaticAttached : WindowVisibilityMode.ManualPreview
                : WindowVisibilityMode.General;
        }
        else if (_modes.GetValueOrDefault(note.Id) == WindowVisibilityMode.General && note.IsAttached)
        {
            _modes[note.Id] = WindowVisibilityMode.ManualPreview;
        }
        else if (_modes.GetValueOrDefault(note.Id) == WindowVisibilityMode.ManualPreview && note.IsGeneral)
        {
            _modes[note.Id] = WindowVisibilityMode.General;
        }

        // Automatic windows are always topmost. Every other mode uses the note's AlwaysOnTop
        // value.
        var automatic = _modes.GetValueOrDefault(note.Id) == WindowVisibilityMode.AutomaticAttached;
        window.SetCurrentValue(System.Windows.Window.TopmostProperty, automatic || note.AlwaysOnTop);
        window.ApplyPresentation();
    }

    public void Activate(Guid noteId)
    {
        if (!_windows.TryGetValue(noteId, out var window))
        {
            return;
        }

        // The window is restored from minimized first so that Show and Activate bring it into
        // view.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();
    }

    public void CloseForDelete(Guid noteId)
    {
        if (!_windows.TryGetValue(noteId, out var window))
        {
            return;
        }

        // AllowClose is set to true before every Close call this class makes.
        window.AllowClose = true;
        window.Close();
        _modes.Remove(noteId);
    }

    public void CloseAllForShutdown()
    {
        // The ToArray snapshot is needed because each Close raises the Closed handler, which
        // removes entries from _windows during the loop.
        foreach (var window in _windows.Values.ToArray())
        {
            window.FlushPendingEditorChanges();
            window.AllowClose = true;
            window.Close();
        }

        _windows.Clear();
        _modes.Clear();
    }

    /// <summary>
    /// This never returns AutomaticAttached. Pinned maps to DesktopPinned, attached maps to
    /// ManualPreview, and anything else maps to General.
    /// </summary>
    private static WindowVisibilityMode GetManualMode(GeneralNoteViewModel note)
    {
        if (note.IsPinnedToDesktop)
        {
            return WindowVisibilityMode.DesktopPinned;
        }

        return note.IsAttached ? WindowVisibilityMode.ManualPreview : WindowVisibilityMode.General;
    }

    private enum WindowVisibilityMode
    {
        General,
        DesktopPinned,
        AutomaticAttached,
        ManualPreview,
    }
}
