/*
 * Holds the view state for one output port. The sections given at construction are split once into
 * ordinary and advanced cards, and AllRows flattens their rows. The generated reactive properties
 * (title, live summary, selection, USB-source need, test availability) are set from outside and
 * raise change notifications for bindings.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Reactive;

namespace RALBENOR.ViewModels.DinPixieV2;

public sealed partial class DinPixieV2PortViewModel : ReactiveObject
{
    /// <summary>
    /// Yields rows from every section, advanced ones included, in section order.
    /// </summary>
    internal IEnumerable<DinPixieV2SettingRowViewModel> AllRows =>
        Sections.SelectMany(section => section.Rows);

    public DinPixieV2PortViewModel(
        byte                                                   output,
        string                                                 title,
        IReadOnlyList<DinPixieV2SectionViewModel>              sections,
        ReactiveCommand<Unit, Unit>                            setUsbSourceCommand)
    {
        // Only sections and the command are checked; title may still be null.
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(setUsbSourceCommand);
        Output                = output;
        _title                = title;
        Sections              = sections;
        // The two filters split Sections by IsAdvanced, so each section lands in exactly one list.
        // ToList fixes this split at construction.
        Cards                 = sections.Where(section => !section.IsAdvanced).ToList();
        AdvancedCards         = sections.Where(section => section.IsAdvanced).ToList();
        SetUsbSourceCommand = setUsbSourceCommand;
    }

    public ReactiveCommand<Unit, Unit> SetUsbSourceCommand { get; }

    public byte Output { get; }

    public IReadOnlyList<DinPixieV2SectionViewModel> Sections { get; }

    public IReadOnlyList<DinPixieV2SectionViewModel> Cards { get; }

    public IReadOnlyList<DinPixieV2SectionViewModel> AdvancedCards { get; }

    [Reactive]
    private string _title;

    [Reactive]
    private string _liveSummary;

    [Reactive]
    private bool _isLive;

    [Reactive]
    private string _refreshText;

    [Reactive]
    private bool _isSelected;

    [Reactive]
    private bool _needsUsbSource;

    [Reactive]
    private DinPixieV2TestAvailability _testAvailability;

    [Reactive]
    private string _advancedSummary;
}
