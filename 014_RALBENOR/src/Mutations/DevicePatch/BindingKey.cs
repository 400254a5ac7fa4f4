namespace RALBENOR.Mutations.DevicePatch;

/// <summary>
/// Composite lookup key for a device's output bindings.
/// </summary>
public readonly record struct BindingKey(
    string DeviceId,
    ushort? RalbenorUniverseNumber,
    ushort? OutputUniverseNumber);
