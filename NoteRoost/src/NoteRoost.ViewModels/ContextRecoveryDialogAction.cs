namespace NoteRoost.ViewModels;

/// <summary>The button the user chose in the Context recovery dialog.</summary>
public enum ContextRecoveryDialogAction
{
    Cancel,
    UseContext,
    CreateNewContext,
    SaveWithoutAttaching
}
