using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;

namespace RALBENOR.Utils;

/// <summary>
/// Runs a view model's command from code the way a button would: only when it can execute.
/// </summary>
public static class CommandExecutor
{
    public static void ExecuteCommand(ICommand? command, object? parameter = null)
    {
        if (command is not null && command.CanExecute(parameter))
            command.Execute(parameter);
    }

    /// <summary>
    /// Runs the command and, for a reactive command, completes when its execution has ended;
    /// a plain command completes once it has been invoked.
    /// </summary>
    public static async Task ExecuteCommandAsync(ICommand? command)
    {
        if (command is null || !command.CanExecute(null))
            return;
        if (command is IReactiveCommand reactive)
        {
            // Subscribed before executing, so a run that ends at once is still seen.
            Task ended = reactive.IsExecuting.SkipWhile(running => !running).FirstAsync(running => !running).ToTask();
            command.Execute(null);
            await ended.ConfigureAwait(false);
            return;
        }
        command.Execute(null);
    }

    /// <summary>Runs a reactive command that takes no input, passing <see cref="Unit.Default"/>.</summary>
    public static void ExecuteReactiveCommandWithDefaultUnit(ICommand? command) =>
        ExecuteCommand(command, Unit.Default);
}
