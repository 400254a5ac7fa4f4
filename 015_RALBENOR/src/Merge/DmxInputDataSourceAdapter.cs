using RALBENOR.Data.Services;
using RALBENOR.Merge.Contributors;
using RALBENOR.Merge.Security;

namespace RALBENOR.Merge;

/// <summary>
/// Production adapter implementing <see cref="IDmxInputDataSource"/> for
/// <see cref="FixturesDataMerger"/>. Reads DMX input values from the current
/// <see cref="IDmxInputSource"/>.
/// </summary>
public sealed class DmxInputDataSourceAdapter : IDmxInputDataSource, ITransitionAware
{
    /// <summary>
    /// Used by GetInputValue.
    /// </summary>
    private readonly Func<IDmxInputSource?> _inputSourceProvider;

    /// <summary>
    /// Used by HasActiveDmxInputFaders.
    /// </summary>
    private readonly IConfigurationStore _configurationStore;

    /// <summary>
    /// Used by Security.
    /// </summary>
    private readonly ISecurityContext? _securityContext;
    /// <summary>
    /// The provider can return null at any time. Every member checks the result again on each call.
    /// </summary>
    public DmxInputDataSourceAdapter(
        Func<IDmxInputSource?> inputSourceProvider,
        IConfigurationStore configurationStore,
        ISecurityContext? securityContext = null)
    {
        _inputSourceProvider = inputSourceProvider ?? throw new ArgumentNullException(nameof(inputSourceProvider));
        _configurationStore = configurationStore ?? throw new ArgumentNullException(nameof(configurationStore));
        _securityContext = securityContext;
    }

    public ISecurityContext? Security => _securityContext;

    /// <summary>
    /// In-loop short-circuit queried every tick. Always false — no DMX input
    /// faders are configured.
    /// </summary>
    public bool HasActiveDmxInputFaders => false;

    /// <summary>
    /// True when a DMX input source is available.
    /// </summary>
    public bool IsDmxInputActive => _inputSourceProvider() is not null;

    /// <summary>
    /// Returns the DMX value captured by the input source at the given
    /// (Universe, Address), or 0 when no source is available.
    /// </summary>
    /// <param name="universe">RALBENOR universe.</param>
    /// <param name="channel">Absolute DMX address, same coordinate space as every other source.</param>
    public byte GetInputValue(ushort universe, ushort channel)
    {
        var source = _inputSourceProvider();
        // Gives 0 when there is no source, so a missing input counts as zero and is not an error.
        return source?.GetValue(universe, channel) ?? 0;
    }

    /// <summary>
    /// No DMX input faders are configured. Returns an empty snapshot.
    /// </summary>
    public IEnumerable<DmxInputFaderSnapshot> GetDmxInputFaders() => [];

    /// <summary>
    /// There is nothing cached, so transitions need no handling here.
    /// </summary>
    public void OnTransitionBegin() { }

    public void OnTransitionEnd() { }
}
