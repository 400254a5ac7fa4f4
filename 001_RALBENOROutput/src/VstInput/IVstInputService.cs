using System;
using RALBENOR.Data;

namespace RALBENOR.Output.VstInput;

/// <summary>
/// Interface for VST-driven parameter lookup.
/// </summary>
public interface IVstInputService : IDisposable
{
    /// <summary>
    /// Gets the last received value for the specified parameter ID.
    /// </summary>
    byte GetValue(ushort paramId);

    /// <summary>
    /// Whether a value has been received for the specified parameter ID.
    /// </summary>
    bool HasValue(ushort paramId);

    /// <summary>
    /// Sets the upstream message source.
    /// Previous source subscription is removed; new subscription is added.
    /// </summary>
    void SetSource(IVstMessageSource source);
}
