using RALBENOR.Models;
using System.Diagnostics;

using RALBENOR.Data.ViewModels;

namespace RALBENOR.ViewModels
{
#if DEBUG
    [DebuggerDisplay("SelectableOscillatorInLibrary {Value}")]
#endif
    public sealed class SelectableOscillatorInLibrary : SelectableItem<IOscillatorInLibraryViewModel>
    {
        public SelectableOscillatorInLibrary(IOscillatorInLibraryViewModel oscillator) : base(oscillator) {}
    }
}
