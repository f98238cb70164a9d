/*
 * Gives views one awaitable way to run any ICommand: the two async command types are awaited
 * directly, and any other command runs synchronously.
 */
using NoteRoost.ViewModels;

namespace NoteRoost.Views;

internal static class WorkspaceCommandExtensions
{
    public static System.Threading.Tasks.Task ExecuteAsyncSafe(
        this System.Windows.Input.ICommand command)
    {
        return command switch
        {
            AsyncRelayCommand asyncCommand => asyncCommand.ExecuteAsync(),
            AsyncParameterCommand asyncParameterCommand => asyncParameterCommand.ExecuteAsync(null),
            _ => ExecuteSynchronous(command)
        };
    }

    private static System.Threading.Tasks.Task ExecuteSynchronous(
        System.Windows.Input.ICommand command)
    {
        // A null parameter is passed, and the already completed task lets callers await every
        // command the same way.
        command.Execute(null);
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
