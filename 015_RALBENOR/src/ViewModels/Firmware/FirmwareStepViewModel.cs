/*
 * Mutable view model for one progress step. Its label is fixed at construction, while Detail and
 * Status can be set only from inside the assembly and raise change notifications so that bound
 * views update.
 */
using Avalonia.Media;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Services;
using ReactiveUI;

namespace RALBENOR.ViewModels.Firmware;

/// <summary>One step of the progress ticker (Downloading / Verifying / Installing).</summary>
public sealed class FirmwareStepViewModel : ReactiveObject
{
    public FirmwareStepViewModel(string label) => Label = label;

    public string Label { get; }

    public string? Detail { get; internal set => this.RaiseAndSetIfChanged(ref field, value); }

    public FirmwareStepStatus Status
    {
        get;
        internal set
        {
            // The Is* flags have no storage of their own and are computed from Status, so they
            // must be announced here or their bindings would go stale; these four fire even when
            // Status is unchanged.
            this.RaiseAndSetIfChanged(ref field, value);
            this.RaisePropertyChanged(nameof(IsPending));
            this.RaisePropertyChanged(nameof(IsCurrent));
            this.RaisePropertyChanged(nameof(IsDone));
            this.RaisePropertyChanged(nameof(IsFailed));
        }
    }

    public bool IsPending => Status == FirmwareStepStatus.Pending;

    public bool IsCurrent => Status == FirmwareStepStatus.Current;

    public bool IsDone => Status == FirmwareStepStatus.Done;

    public bool IsFailed => Status == FirmwareStepStatus.Failed;
}
