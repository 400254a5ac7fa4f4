/*
 * Declares an editable library oscillator: numeric shaping parameters, a name and a function,
 * saved through a memento state and reporting changes through property notifications.
 */
using System.ComponentModel;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Models;

#nullable enable

public interface IOscillatorInLibraryViewModel : IMemento<OscillatorInLibraryState>, INotifyPropertyChanged
{
    double Amount { get; set; }

    double Chase { get; set; }

    string Name { get; set; }

    double Phase { get; set; }

    double Shape { get; set; }

    double Speed { get; set; }

    OscillationFunc Func { get; set; }
}
