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

    /// <summary>
    /// Where the owner puts a value (the knob it shows now, and the show); without it the knob
    /// takes the value itself.
    /// </summary>
    private readonly Action<SceneKnobViewModel, object?>? apply;

    public string Description { get; }

    public SceneParameterChangeCommand(
        SceneKnobViewModel parameter,
        string parameterName,
        object? oldValue,
        object? newValue,
        Action<SceneKnobViewModel, object?>? apply = null)
    {
        this.parameter = parameter ?? throw new ArgumentNullException(nameof(parameter));
        this.oldValue = oldValue;
        this.newValue = newValue;
        this.apply = apply;
        // The name only feeds the description.
        this.Description = $"Change {parameterName}";
    }

    public Task ExecuteAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Apply(newValue);
        return Task.CompletedTask;
    }

    public Task UndoAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Apply(oldValue);
        return Task.CompletedTask;
    }

    private void Apply(object? value)
    {
        if (apply is null)
            parameter.Value = value;
        else
            apply(parameter, value);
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
