/*
 * Oscillator library contract that also acts as a memento of OscillationLibraryState. Adding and
 * renaming each come as a pair: a synchronous call that takes the name directly, and an async call
 * that takes only a cancellation token besides the item. CreateOscillatorInLibraryViewModel builds
 * a library entry from an oscillator and a name, and SaveState takes no arguments.
 */
using System.Collections.ObjectModel;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Models;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.ViewModels.Controls
{
    public interface IOscillationLibraryViewModel : IMemento<OscillationLibraryState>
    {
        ReadOnlyObservableCollection<SelectableOscillatorInLibrary> Oscillators { get; }
        SelectableOscillatorInLibrary Selected { get; set; }
        string OscillationSpeed { get; }

        Task AddAsync(IOscillatorViewModel oscillator, CancellationToken cancellationToken);
        void Add(IOscillatorViewModel oscillator, string name);

        void Rename(IOscillatorInLibraryViewModel oscillation, string name);
        Task RenameAsync(SelectableOscillatorInLibrary selected, CancellationToken cancellationToken);

        IOscillatorInLibraryViewModel CreateOscillatorInLibraryViewModel(IOscillatorViewModel oscillator, string name);
        void SaveState();
    }
}
