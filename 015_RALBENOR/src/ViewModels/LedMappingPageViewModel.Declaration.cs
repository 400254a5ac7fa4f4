using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Fixtures.DBNew;
using RALBENOR.Models.LedMapping;
using RALBENOR.Rendering;
using RALBENOR.Utils;
using RALBENOR.Utils.Diagnostics;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, IAddStripAssistant,
    IGroupMultiSelectActions, IShowSessionParticipant
{
}
