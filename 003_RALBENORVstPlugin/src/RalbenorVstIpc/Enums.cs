/*
 * Protocol enums shared with the wire format, each with an explicit underlying type that fixes its
 * width. SessionChannel switches on IpcPayload to dispatch frames and sends RejectReason values in
 * rejects. It also defaults its protocol version to the Current members declared here.
 */
namespace RalbenorVstIpc;

public enum FaderIds : UInt16
{
    Count = 16384,
}

/// <summary>
/// Numbered differently from FaderMode (Audio is 2 here, 3 there), so casting between the two
/// changes meaning.
/// </summary>
public enum FaderLook : Byte
{
    Manual             = 0,
    Oscillator         = 1,
    Audio              = 2,
    Vst                = 3,
    Midi               = 4,
    LedMapping         = 5,
    LiveOverride       = 6,
    Locked             = 7,
    LockedLiveOverride = 8,
}

public enum FaderMode : Byte
{
    Manual     = 0,
    Vst        = 1,
    Midi       = 2,
    Audio      = 3,
    Oscillator = 4,
    LedMapping = 5,
}

/// <summary>
/// Values 7 and 13 through 16 get no typed handler in SessionChannel.
/// </summary>
public enum IpcPayload : Byte
{
    NONE                 = 0,
    HelloMsg             = 1,
    WelcomeMsg           = 2,
    RejectMsg            = 3,
    PingMsg              = 4,
    PongMsg              = 5,
    SnapshotMsg          = 6,
    StructuralOpsMsg     = 7,
    ValueTickMsg         = 8,
    TimeInfoMsg          = 9,
    ProgramChangeMsg     = 10,
    RequestSetMappingMsg = 11,
    MappingChangedMsg    = 12,
    NotifyToastMsg       = 13,
    OutputStatusMsg      = 14,
    LearnStateMsg        = 15,
    ByeMsg               = 16,
    FaderLookTickMsg     = 17,
}

public enum ProtocolMajor : UInt16
{
    Current = 3,
}

public enum ProtocolMinor : UInt16
{
    Current = 3,
}

public enum RejectReason : Byte
{
    VersionIncompatible    = 0,
    OversizedFrame         = 1,
    ProtocolCorruption     = 2,
    SessionInvalid         = 3,
    InternalError          = 4,
    AnotherPluginConnected = 5,
}

public enum SourceTag : Byte
{
    Unknown    = 0,
    App        = 1,
    Vst        = 2,
    Daw        = 3,
    Midi       = 4,
    Audio      = 5,
    Automation = 6,
    Osc1       = 7,
    Osc2       = 8,
    Osc3       = 9,
}

public enum VstMapBlock : Byte
{
    None       = 0,
    LiveChange = 1,
    Midi       = 2,
    Audio      = 3,
}

public enum VstParameters : UInt16
{
    Count = 512,
}

public enum WireMagic : UInt32
{
    /// <summary>
    /// Duplicated as the MagicRalbenorV constant in SessionChannel; both must change together.
    /// </summary>
    RalbenorV = 1448430917u,
}
