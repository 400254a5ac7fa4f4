using RALBENOR.Avalonia.ViewModels.Show;
using ReactiveUI;
using System.Reactive;

namespace RALBENOR.Services;

/// <summary>
/// The named controls on the BANKS/PROGRAMS panel that an automation rule may drive.
/// Each entry binds a stable, user-facing name to an automation path and to a projection
/// that resolves the control's command from the panel's view model.
/// </summary>
/// <remarks>
/// <see cref="TargetDefinition.Command"/> is resolved against the show's
/// <see cref="IBanksProgramsViewModel"/>, so invoking a target goes through normal command
/// execution rather than simulated UI input.
/// </remarks>
public static class NavigationAutomationTargets
{
    /// <summary>
    /// All four navigation controls share this path, so PathFor returns it for any of their exact
    /// names and DefaultPath for anything else.
    /// </summary>
    private const string Path = "Controls/Navigation";

    /// <summary>Default automation action group for these controls.</summary>
    public const string DefaultPath = "Controls";

    /// <summary>Every control bound as an automation target, in display order.</summary>
    public static IReadOnlyList<TargetDefinition> All { get; } =
    [
        new("PrevProgram", Path, banks => banks.PrevProgramCommand),
        new("NextProgram", Path, banks => banks.NextProgramCommand),
        new("PrevBank", Path, banks => banks.PrevBankCommand),
        new("NextBank", Path, banks => banks.NextBankCommand),
    ];

    /// <summary>The automation path <paramref name="name"/> is bound under, or <see cref="DefaultPath"/>
    /// when no control accepts that exact name. The comparison is ordinal (case-sensitive) so target
    /// names behave consistently regardless of the editor's culture.</summary>
    public static string PathFor(string name) =>
        All.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.Ordinal))?.Path ?? DefaultPath;

    /// <summary>
    /// An automation-targetable control on the BANKS/PROGRAMS panel.
    /// </summary>
    /// <param name="Name">Stable, user-facing identifier of the control.</param>
    /// <param name="Path">The automation action-group this control is grouped under.</param>
    /// <param name="Command">Resolves the command to invoke off the currently viewed
    /// BANKS/PROGRAMS panel.</param>
    public sealed record TargetDefinition(string Name, string Path, Func<IBanksProgramsViewModel, ReactiveCommand<Unit, Unit>> Command);
}
