using System.Collections.Generic;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// V2 Config RLE readback: physical coordinates for values and coalesced N/AP ranges.
/// </summary>
/// <param name="Revision">Configuration revision applying to the snapshot.</param>
/// <param name="Values">Readable raw values keyed by module id and DIN-Pixie output.</param>
/// <param name="NotApplicable">Known config coordinates that have no value apiece.</param>
public sealed record DinPixieConfigValues(
    uint Revision,
    IReadOnlyDictionary<DinPixieConfigKey, uint> Values,
    IReadOnlySet<DinPixieConfigKey> NotApplicable
);
