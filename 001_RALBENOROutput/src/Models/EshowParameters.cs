using System.Text.Json.Serialization;

namespace RALBENOR.Output.Models;

/// <summary>
/// Immutable show settings with init-only properties, defaulting to an empty name, 512 DMX
/// channels, start on power-up and output port backup on, and 0 for frame count, port number, loop
/// delay and loop count. An instance is built either from these defaults plus an object initializer
/// or by copying any IEshowParameters.
/// </summary>
public sealed record class EshowParameters : IEshowParameters
{
    private const ushort DefaultDmxChannelsCount = 512;

    private readonly string _name;
    private readonly uint _framesCount;
    private readonly ushort _dmxChannelsCount;
    private readonly byte _outputPortNumber;
    private readonly bool _startOnPowerup;
    private readonly bool _outputPortBackup;
    private readonly byte _delayBeforeLooping;
    private readonly ushort _loopCount;

    /// <summary>
    /// An object initializer runs after this constructor, so any property it sets replaces these
    /// defaults.
    /// </summary>
    public EshowParameters()
    {
        _name = string.Empty;
        _dmxChannelsCount = EshowParameters.DefaultDmxChannelsCount;
        _startOnPowerup = true;
        _outputPortBackup = true;
    }

    /// <remarks>
    /// Copy-Constructor.
    /// </remarks>
    public EshowParameters(IEshowParameters parameters)
    {
        // The defaults set here are all overwritten below by the source's values, so a source with
        // 0 DMX channels yields 0, not 512.
        _name = string.Empty;
        _dmxChannelsCount = EshowParameters.DefaultDmxChannelsCount;
        _startOnPowerup = true;
        _outputPortBackup = true;

        // Throws for a null source before any property of it is read.
        CommunityToolkit.Diagnostics.Guard.IsNotNull(parameters, nameof(parameters));
        // Init accessors may be called from a constructor, so the copy goes through the same
        // property setters an initializer uses; a null Name from the source is copied as null.
        Name = parameters.Name;
        FramesCount = parameters.FramesCount;
        DmxChannelsCount = parameters.DmxChannelsCount;
        OutputPortNumber = parameters.OutputPortNumber;
        StartOnPowerup = parameters.StartOnPowerup;
        OutputPortBackup = parameters.OutputPortBackup;
        DelayBeforeLooping = parameters.DelayBeforeLooping;
        LoopCount = parameters.LoopCount;
    }

    public string Name
    {
        get => _name;
        init => _name = value;
    }

    public uint FramesCount
    {
        get => _framesCount;
        init => _framesCount = value;
    }

    public ushort DmxChannelsCount
    {
        get => _dmxChannelsCount;
        init => _dmxChannelsCount = value;
    }

    public byte OutputPortNumber
    {
        get => _outputPortNumber;
        init => _outputPortNumber = value;
    }

    public bool StartOnPowerup
    {
        get => _startOnPowerup;
        init => _startOnPowerup = value;
    }

    public bool OutputPortBackup
    {
        get => _outputPortBackup;
        init => _outputPortBackup = value;
    }

    public byte DelayBeforeLooping
    {
        get => _delayBeforeLooping;
        init => _delayBeforeLooping = value;
    }

    public ushort LoopCount
    {
        get => _loopCount;
        init => _loopCount = value;
    }
}
