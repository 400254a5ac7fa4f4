using System.Runtime.CompilerServices;
using RALBENOR.Data;

namespace RALBENOR.Output.VstInput;

/// <summary>
/// App-side VST3 input service.
/// Receives parameter state from a VST plugin via a <see cref="IVstMessageSource"/>
/// and serves cached values to output engines via GetValue.
///
/// When the source is null, all reads return 0 (no VST input active).
/// Disposal is no-op safe: clears source on Dispose.
/// </summary>
public sealed class VstInputService : IVstInputService, IDisposable
{
    /// <summary>
    /// Both arrays are indexed by parameter ID, so IDs 0 through 29 are the only ones stored; any
    /// other ID reads as 0 and has no value.
    /// </summary>
    private readonly byte[] _parameterCache = new byte[30];
    private readonly bool[] _parameterHasValue = new bool[30];
    private IVstMessageSource? _source;
    private bool _disposed;

    /// <summary>
    /// Connect or disconnect from a VST message source.
    /// Pass null to disconnect.
    /// </summary>
    public void SetSource(IVstMessageSource? source)
    {
        // Disconnect old source
        if (_source != null)
        {
            // Unhooks the old source first so it can no longer write into this cache or read from
            // it after the switch.
            _source.ParameterHandler = null;
            _source.HeldValue = null;
        }

        _source = source;

        // Connect new source
        if (_source != null)
        {
            // The handlers are attached only after _source is assigned, so a source passed in
            // again is first unhooked and then hooked back up.
            _source.ParameterHandler = OnParameter;
            _source.HeldValue = OnHeldValueLookup;
        }
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public byte GetValue(ushort paramId)
    {
        // An out-of-range ID reads as 0, the same value as a parameter that never arrived;
        // HasValue tells the two apart.
        if (paramId >= 30) return 0;
        return _parameterCache[paramId];
    }

    /// <inheritdoc />
    public bool HasValue(ushort paramId)
    {
        if (paramId < 30) return _parameterHasValue[paramId];
        return false;
    }

    private void OnParameter(ushort paramId, byte value)
    {
        // Values for IDs at or above 30 are dropped silently rather than throwing on the source's
        // delivery path.
        if (paramId >= 30) return;
        _parameterCache[paramId] = value;
        _parameterHasValue[paramId] = true;
    }

    /// <summary>
    /// IVstMessageSource.HeldValue wrapper. Returns HasValue-gated byte? per the interface contract:
    /// null means "value never arrived" / "paramId out of range".
    /// </summary>
    private byte? OnHeldValueLookup(ushort paramId)
    {
        // Returns null for both a value that never arrived and an ID out of range, so a stored 0
        // is not mistaken for a missing value.
        if (!HasValue(paramId)) return null;
        return GetValue(paramId);
    }

    public void Dispose()
    {
        // A second Dispose does nothing; the first one only detaches the source, and the cached
        // values are left in place.
        if (_disposed) return;
        _disposed = true;
        SetSource(null);
    }
}
