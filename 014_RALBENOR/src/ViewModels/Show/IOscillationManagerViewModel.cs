using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace RALBENOR.ViewModels.Show;

// Per-fader oscillation list that lives inside a program. Run state
// is driven by the operation tree (OscillatorStartedEvent / OscillatorStoppedEvent / OscillatorCreatedEvent / OscillatorRemovedEvent) -
// this separates created-tree writes (the Running state) from running-tree run-state writes, mirroring the saved/running OscillationLibraryViewModel split.
[ShowScoped]
public interface IOscillationManagerViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The program that owns this list.
    /// </summary>
    Guid ProgramId { get; set; }

    /// <summary>
    /// A read-only view; change it through Add and Delete.
    /// </summary>
    ReadOnlyObservableCollection<IOscillatorViewModel> Oscillators { get; }

    /// <summary>
    /// The oscillator that the Selected variants act on.
    /// </summary>
    IOscillatorViewModel Selected { get; set; }

    /// <summary>
    /// Set when the list has changes to save.
    /// </summary>
    bool OscillationChanged { get; set; }

    /// <summary>
    /// Snapshot for saving.
    /// </summary>
    OscillationManagerState CreateMemento();

    /// <summary>
    /// Removes oscillation from these faders only.
    /// </summary>
    void RemoveAllOscillation(IEnumerable<IFaderViewModel> faders);

    /// <summary>
    /// Adds oscillation to the faders at the given speed.
    /// </summary>
    void Add(IEnumerable<IFaderViewModel> faders, OscillationFunc func, double speed);

    /// <summary>
    /// Returns false when nothing was removed.
    /// </summary>
    bool Delete(IOscillatorViewModel osc);

    void DeleteAll();

    /// <summary>
    /// Returns false when nothing is selected.
    /// </summary>
    bool DeleteSelected();

    void Dispose();

    /// <summary>
    /// Binds the list to the given faders.
    /// </summary>
    void Load(IEnumerable<IFaderViewModel> faders);

    /// <summary>
    /// Returns false when the oscillator did not start.
    /// </summary>
    bool Play(IOscillatorViewModel osc);

    bool PlaySelected();

    /// <summary>
    /// Starts or stops every oscillator at once.
    /// </summary>
    void RunAll(bool isRunning);

    /// <summary>
    /// Returns false when the oscillator was not stopped.
    /// </summary>
    bool Stop(IOscillatorViewModel osc);

    bool StopSelected();

    /// <summary>
    /// When resetValues is true, fader values go back when the list is unloaded.
    /// </summary>
    void Unload(bool resetValues = true);
}
