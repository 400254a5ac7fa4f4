using System;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Commands.Core;

namespace RALBENOR.Commands.Generic;

// Generic undoable command for property changes
public class PropertyChangeCommand<T> : IUndoableCommand
{
    private readonly Func<T> getValue;
    private readonly Action<T> setValue;
    /// <summary>
    /// Captured by the caller; getValue is never read here, so a wrong old value is restored as
    /// given.
    /// </summary>
    private readonly T oldValue;
    private readonly T newValue;

    public string Description { get; }

    public PropertyChangeCommand(
        string description,
        Func<T> getValue,
        Action<T> setValue,
        T oldValue,
        T newValue)
    {
        // Rejects null, empty and whitespace-only text; merged commands reuse this description and
        // pass this check.
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Description cannot be null or whitespace.", nameof(description));
        this.Description = description;
        this.getValue = getValue ?? throw new ArgumentNullException(nameof(getValue));
        this.setValue = setValue ?? throw new ArgumentNullException(nameof(setValue));
        this.oldValue = oldValue;
        this.newValue = newValue;
    }

    public Task ExecuteAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        setValue(newValue);
        return Task.CompletedTask;
    }

    public Task UndoAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        setValue(oldValue);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Delegates compare equal only for the same target and method, so fresh lambdas per edit never
    /// merge.
    /// </summary>
    public bool CanMergeWith(IUndoableCommand previous)
    {
        // Can merge with another PropertyChangeCommand targeting the same property
        if (previous is not PropertyChangeCommand<T> propertyCommand)
            return false;

        // Can merge if this is still the same property being modified
        // (comparing delegate references is a reasonable approach)
        return getValue == propertyCommand.getValue && setValue == propertyCommand.setValue;
    }

    public IUndoableCommand? MergeWith(IUndoableCommand previous)
    {
        if (!CanMergeWith(previous))
            return null;

        // Safe cast: CanMergeWith above already checked the type.
        var prev = (PropertyChangeCommand<T>)previous;

        // Create a new merged command with the original old value
        // and the current new value
        return new PropertyChangeCommand<T>(
            Description, // Use current description
            getValue,
            setValue,
            prev.oldValue, // Keep the original old value
            newValue       // Use the current new value
        );
    }
}
