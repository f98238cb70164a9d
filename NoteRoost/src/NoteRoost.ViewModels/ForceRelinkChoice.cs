namespace NoteRoost.ViewModels;

/// <summary>The answer to the offer to relink to a file that could not be verified.</summary>
public enum ForceRelinkChoice
{
    Cancel,
    UseThisFileInstead,
    ChooseAnotherFile
}
