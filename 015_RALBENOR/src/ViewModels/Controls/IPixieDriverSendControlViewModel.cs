/*
 * Send control contract for the pixie driver. The user picks a source, an output and an output
 * section from LocalizedValue lists, plus a universe ID with read-only UniverseIdMin and
 * UniverseIdMax limits. SendUniverse passes a single IUniverse, OnSelectedSourceChanged takes the
 * newly chosen source, and UpdateOutputDisabledMessage takes a tuple of two flags about output
 * sections.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Network;
using RALBENOR.Dialogs;
using RALBENOR.Output.ProManaged.DinPixie;
using RALBENOR.Utils.DmxPatternsGenerator;

namespace RALBENOR.ViewModels.Controls;

public enum PixieDriverSendSources
{
    /// <summary>
    /// Explicitly 0, so default(PixieDriverSendSources) and any unset field read as SelectSource.
    /// </summary>
    SelectSource = 0,

    LiveArtNet = 1,
    TestPatterns = 2
}

public interface IPixieDriverSendControlViewModel : IDisposable
{
    LocalizedValue<PixieDriverSendSources> LiveArtNetSource { get; }
    string MappingDescription { get; set; }
    ReadOnlyObservableCollection<LocalizedValue<PixieDriverOutputs>> Outputs { get; }
    ReadOnlyObservableCollection<LocalizedValue<PixieDriverOutputSections>> OutputSections { get; }
    IPixieDriverDialogViewModel PixieDriverViewModel { get; }
    LocalizedValue<PixieDriverOutputs> SelectedOutput { get; set; }
    LocalizedValue<PixieDriverOutputSections> SelectedOutputSection { get; set; }
    LocalizedValue<PixieDriverSendSources> SelectedSource { get; set; }
    LocalizedValue<PatternGeneratorPatterns> SelectedTestPattern { get; set; }
    ICommand SetMappingDescriptionCommand { get; }
    ReadOnlyObservableCollection<LocalizedValue<PixieDriverSendSources>> Sources { get; }
    ReadOnlyObservableCollection<LocalizedValue<PatternGeneratorPatterns>> TestPatterns { get; }
    /// <summary>
    /// As a ushort, the value can only range from 0 to 65535, before any min or max limits apply.
    /// </summary>
    ushort UniverseId { get; set; }
    ushort UniverseIdMax { get; }
    ushort UniverseIdMin { get; }
    bool SendingDisabled { get; set; }

    void OnSelectedSourceChanged(LocalizedValue<PixieDriverSendSources> source);
    void UpdateOutputDisabledMessage((bool hasOutputSections, bool hasOutputSectionsPerOutput) value);
    void SendUniverse(IUniverse universe);
}
