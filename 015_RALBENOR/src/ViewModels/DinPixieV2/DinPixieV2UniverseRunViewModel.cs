/*
 * Holds the display state for one output's universe-run section. The run, visibility, enabled flag
 * and text fields are reactive, while the output number, request command and automation id are
 * fixed at construction.
 */
using RALBENOR.Avalonia.Automation;
using RALBENOR.Avalonia.Models;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Windows.Input;

namespace RALBENOR.ViewModels.DinPixieV2;

public sealed partial class DinPixieV2UniverseRunViewModel : ReactiveObject
{
    /// <summary>
    /// Starts as UniverseRun.Single(1) until a caller assigns a run.
    /// </summary>
    [Reactive]
    private UniverseRun _run = UniverseRun.Single(1);

    [Reactive]
    private bool _isVisible;

    [Reactive]
    private bool _isEnabled;

    [Reactive]
    private string _title = string.Empty;

    [Reactive]
    private string _summary;

    [Reactive]
    private string _closedSummary;

    [Reactive]
    private string _deviceValueText;

    [Reactive]
    private string _note;

    private readonly byte _output;
    private readonly ICommand _requestCommand;
    private readonly string _automationId;

    public DinPixieV2UniverseRunViewModel(byte output, ICommand request)
    {
        // A null command throws here, so RequestCommand is never null.
        ArgumentNullException.ThrowIfNull(request);
        _output = output;
        _requestCommand = request;
        _automationId = AutomationIds.DinPixieShowUniverses(output);
    }

    public byte Output => _output;

    public ICommand RequestCommand => _requestCommand;

    public string AutomationId => _automationId;
}
