namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// One device-reported clamp while a patch finished successfully.
/// </summary>
/// <param name="Id">Module id.</param>
/// <param name="Output">DIN-Pixie output number.</param>
/// <param name="Requested">Value requested by the control file.</param>
/// <param name="Applied">Value accepted by the application.</param>
/// <param name="Reason">Device-defined reason code.</param>
public readonly record struct DinPixieClamp(
    ushort Id,
    byte Output,
    uint Requested,
    uint Applied,
    byte Reason
);
