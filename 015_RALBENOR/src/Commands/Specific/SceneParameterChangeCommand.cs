using RALBENOR.Commands.Core;
using RALBENOR.ViewModels.Controls.LedMapping;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Commands.Specific;

// Scene parameter change command - works with SceneKnobViewModel
public class SceneParameterChangeCommand : ISceneParameterCommand
{
    private readonly SceneKnobViewModel parameter;
    /// <summary>
    /// Values are stored as given and assigned back unchanged, so their type must match what Value
    /// accepts.
    /// </summary>
    private readonly object? oldValue;
    private readonly object? newValue;

    public string Description { get; }

    public SceneParameterChangeCommand(
        SceneKnobViewModel parameter,
        string parameterName,
        object? oldValue,
        object? newValue)
    {
        this.parameter = parameter ?? throw new ArgumentNullException(nameof(parameter));
        this.oldValue = oldValue;
        this.newValue = newValue;
        // The name only feeds the description; the knob itself is the only target.
        this.Description = $"Change {parameterName}";
    }

    public Task ExecuteAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        parameter.Value = newValue;
        return Task.CompletedTask;
    }

    public Task UndoAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        parameter.Value = oldValue;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Always false, so every knob change stays its own undo step.
    /// </summary>
    public bool CanMergeWith(IUndoableCommand previous)
    {
        return false; // Scene parameters do not coalesce
    }

    public IUndoableCommand? MergeWith(IUndoableCommand previous)
    {
        return null;
    }
}
