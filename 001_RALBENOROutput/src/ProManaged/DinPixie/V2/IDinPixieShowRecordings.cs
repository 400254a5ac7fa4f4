using System;
using RALBENOR.Output.Network;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// The recordings on the units, one per unit currently carrying one.
/// </summary>
public interface IDinPixieShowRecordings
{
    /// <summary>Raised with a unit's key when its recording changes</summary>
    event EventHandler<string>? Changed;

    /// <summary>
    /// Null while the unit has no recording.
    /// </summary>
    DinPixieShowRecording? Current(string key);

    /// <summary>
    /// Gives back a finished recording and frees the slot, so another may be taken from the same unit - null if there is none for the key.
    /// </summary>
    DinPixieShowRecording? TakeFinished(string key);

    /// <summary>
    /// Starts a recording onto the unit under its key, at most one per key at a time.
    /// </summary>
    DinPixieShowRecording Start(string key, DinPixieRecordSettings settings, DinPixieRecordShow show, DinPixieRecordSource source, Func<IUniverseReceiver> openReceiver);
}
