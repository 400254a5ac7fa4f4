namespace RALBENOR.Rendering.Rhi.Null;

/// <summary>
/// One entry in the null backend's recorded command stream.
/// </summary>
public readonly record struct RecordedCommand(
    string Op,
    int IntArg1 = 0,
    int IntArg2 = 0,
    uint UIntArg1 = 0,
    uint UIntArg2 = 0,
    uint UIntArg3 = 0,
    ulong HandleArg = 0,
    byte[]? DataArg = null);
