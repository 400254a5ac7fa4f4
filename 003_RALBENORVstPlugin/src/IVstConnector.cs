using RALBENOR.Data;
using RALBENOR.Merge;
using RALBENOR.VstPlugin.Ipc;

namespace RALBENOR.VstPlugin;

/// <summary>Bridge between <c>RALBENOR.VstPlugin</c> and the host.</summary>
public interface IVstConnector : IDisposable
{
    /// <summary>
    /// TimeInfo here is the RALBENOR.Data type, not the wire struct of the same name in RalbenorVstIpc.
    /// </summary>
    IObservable<RALBENOR.Data.TimeInfo> TimeUpdated { get; }
    IObservable<VstProgramPick> ProgramPicked { get; }
    IObservable<(Guid FaderGuid, Byte PlaySide)> FaderDraggedInPlugin { get; }
    Exception? LinkStartFailure { get; }
    IObservable<ConnectedPlugin> PluginIntroduced { get; }
    IObservable<bool> PluginConnected { get; }
    /// <summary>
    /// Each emission is a batch of pairs, not a single edit.
    /// </summary>
    IObservable<IReadOnlyList<(UInt16 FaderIndex, UInt16 VstParamId)>> VstMappingRequested { get; }
    /// <summary>Pushes (FaderIndex, VstParamId) edits to the connected VST.</summary>
    void SendMappingChanges(IEnumerable<(ushort FaderIndex, ushort VstParamId)> updates);
}
