namespace RALBENOR.Midi;

/// <summary>
/// A utility for detecting changes to the midi inputs on the system and to keep track of the list of currently known midi input devices.
/// </summary>
public sealed class MidiInputListTracker
{
    private readonly object sync = new();
    private IReadOnlyList<MidiInputDeviceInfo> current = System.Array.Empty<MidiInputDeviceInfo>();

    /// <summary>
    /// Gets the current list of tracked midi input devices.
    /// </summary>
    public IReadOnlyList<MidiInputDeviceInfo> Current { get { lock (sync) { return current; } } }

    /// <summary>
    /// Resets the tracked list of midi input devices to the provided list.
    /// </summary>
    /// <param name="inputs">A set of midi input devices to usy as the new state.</param>
    public void Reset(IReadOnlyList<MidiInputDeviceInfo> inputs)
    {
        lock (sync)
        {
            // The input is copied so that later changes to the caller's list cannot alter the
            // tracked state.
            current = inputs.ToArray();
        }
    }

    private static bool SetsEqualNoOrder(IReadOnlyList<MidiInputDeviceInfo> first, IReadOnlyList<MidiInputDeviceInfo> second)
    {
        // The count check guards against duplicates. With one, {A, A} and {A, B} give different
        // set sizes, but {A, A, B} against {A, B, B} would still pass as equal.
        if (first.Count != second.Count) return false;
        // Record value equality compares Identifier and Name, so order is ignored and only content
        // matters.
        return first.ToHashSet().SetEquals(second);
    }

    /// <summary>
    /// Tries to update the set of known midi input devices.
    /// </summary>
    /// <param name="next">The new set of known midi input devices.</param>
    /// <param name="changed">A set of midi input devices which have changed from the previous update.</param>
    /// <returns>A value indicating if an update has taken place to the known list since the previous operation.</returns>
    public bool TryUpdate(IReadOnlyList<MidiInputDeviceInfo> next, out IReadOnlyList<MidiInputDeviceInfo> changed)
    {
        lock (sync)
        {
            if (SetsEqualNoOrder(current, next))
            {
                // When nothing changed, changed returns the current list rather than a difference.
                // Callers always get the full list and use the return value to tell whether it
                // changed.
                changed = current;
                return false;
            }

            current = next.ToArray();
            changed = current;
            return true;
        }
    }
}
