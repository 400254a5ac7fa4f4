using RALBENOR.Data.Services;
using ReactiveUI;

namespace RALBENOR.Visualiser;

public sealed partial class VisualiserViewModel : ReactiveObject, IVisualiserAim, IShowSessionParticipant, IDisposable, r, t, IVisualiserPlacing, IVisualiserPicks {
}
