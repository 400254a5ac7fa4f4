using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using RALBENOR.DependencyInjection;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Dialogs;

/// <summary>
/// View model for the dialog to input fader value.
/// </summary>
public sealed partial class InputFaderValueDialogViewModel : RalbenorBaseViewModel
{
    private IEnumerable<IFaderViewModel> Faders { get; }

    /// <summary>
    /// Gets the faders that were selected for changing the value.
    /// </summary>
    public ReadOnlyObservableCollection<IFaderViewModel> SelectedFaders { get; }

    /// <summary>
    /// The minimal fader value.
    /// </summary>
    [Reactive]
    private byte _minFaderValue;
    /// <summary>
    /// The maximal fader value.
    /// </summary>
    [Reactive]
    private byte _maxFaderValue;
    /// <summary>
    /// The fader value.
    /// </summary>
    [Reactive]
    private byte _faderValue;
    /// <summary>
    /// Gets or sets whether the set fader value is in percentage.
    /// </summary>
    public bool FaderValueInPercent { get; set; }

    /// <summary>
    /// The minimal fader value to be constant.
    /// </summary>
    public const byte MinFaderValueConst = 0;
    /// <summary>
    /// The maximal fader value when using 255 values for a fader.
    /// </summary>
    public const byte MaxFaderValueConstIsPercentageFalse = 255;
    /// <summary>
    /// The maximal fader value when using 100 values for a fader.
    /// </summary>
    public const byte MaxFaderValueConstIsPercentageTrue = 100;

    /// <summary>
    /// Gets the command for calculating the fader value based on data from the view.
    /// </summary>
    public ReactiveCommand<Unit, byte> CalculateFaderValueCommand { get; private set; }
    /// <summary>
    /// Gets the command for getting the fader minimal and maximal value, based on the selected fader standard.
    /// </summary>
    public ReactiveCommand<Unit, (byte, byte)> GetFaderValueLimitsCommand { get; private set; }
    /// <summary>
    /// Gets the command for setting the selected fader(s) value.
    /// </summary>
    public ReactiveCommand<byte, Unit> SetSelectedFadersValueCommand { get; private set; }

    /// <summary>
    /// Creates the view model.
    /// </summary>
    /// <param name="services">Contains services for all view models.</param>
    /// <param name="faders">The faders that the dialog uses for displaying information and changing states.</param>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="ArgumentException"/>
    public InputFaderValueDialogViewModel(ViewModelServices services, IEnumerable<IFaderViewModel> faders) : base(services)
    {
        Faders = faders ?? throw new ArgumentNullException(nameof(faders));

        var selectedFaders = services.RalbenorAssistant.SelectFadersToSetValue(Faders);
        SelectedFaders = new(new(selectedFaders));
        // An empty selection is rejected; otherwise First() below would throw.
        if (SelectedFaders.Any() == false)
        {
            throw new ArgumentException(Localization.FindLocalizedStringOrReturnTheKey(ConstStrings.NoSelectedFaders), nameof(faders));
        }

        // Runs before any command is executed; the constructor's later steps depend on all three
        // commands being assigned.
        CreateCommands();

        // The percent flag must be set before the limits are fetched, because
        // GetLimitsForFaderValue reads it to choose 100 or 255 as the upper bound.
        FaderValueInPercent = SelectedFaders.First().ShowPercent;

        // A single typed value is applied to every selected fader, so they must all agree on
        // whether it is read as a percentage or as a raw 0–255 level.
        if (SelectedFaders.Any(f => f.ShowPercent != FaderValueInPercent))
        {
            throw new ArgumentException(Localization.FindLocalizedStringOrReturnTheKey(ConstStrings.IsPercentageIsNotConsistentForSelectedFaders), nameof(faders));
        }

        // Fills MinFaderValue and MaxFaderValue through the subscription made in
        // CreateGetFaderValueLimitsCommand, so the commands must already exist, which is why
        // CreateCommands runs earlier.
        CommandExecutor.ExecuteReactiveCommandWithDefaultUnit(GetFaderValueLimitsCommand);
        
        SetDefaultFaderValue();
    }

    private void SetDefaultFaderValue()
    {
        var userValue = SelectedFaders.First().UserValue;
        // A default is filled in only when every selected fader holds the same value; otherwise
        // FaderValue keeps its initial value of 0.
        if (SelectedFaders.Any(f => !f.UserValue.Equals(userValue)) == false)
        {
            if (FaderValueInPercent)
            {
                // Converts a raw level to a percentage, for example 128 * 100 / 255 ≈ 50.2, which
                // the byte cast below truncates to 50.
                userValue = userValue * 100d / 255d;
            }

            FaderValue = (byte)userValue;
        }
    }

    [MemberNotNull(nameof(CalculateFaderValueCommand))]
    [MemberNotNull(nameof(GetFaderValueLimitsCommand))]
    [MemberNotNull(nameof(SetSelectedFadersValueCommand))]
    private void CreateCommands()
    {
        CreateCalculateFaderValueCommand();
        CreateGetFaderValueLimitsCommand();
        CreateSetSelectedFadersValueCommand();
    }

    [MemberNotNull(nameof(CalculateFaderValueCommand))]
    private void CreateCalculateFaderValueCommand()
    {
        // The command is enabled only while FaderValue stays within the current limits, and the
        // check is repeated whenever any of the three values changes.
        IObservable<bool> canExecute = this.WhenAnyValue<InputFaderValueDialogViewModel, bool, byte, byte, byte>(
            faderValue => faderValue.FaderValue, faderValueMin => faderValueMin.MinFaderValue, faderValueMax => faderValueMax.MaxFaderValue, CanExecuteCalculateFaderValueCommand);

        CalculateFaderValueCommand = ReactiveCommand.Create<Unit, byte>(
            _ => FaderValueInPercent == true ? (byte)(FaderValue * 255 / 100) : FaderValue, canExecute);

        // Each value this command calculates is passed on to SetSelectedFadersValueCommand, so
        // running this command also applies the value to the faders.
        CalculateFaderValueCommand.Subscribe(value => CommandExecutor.ExecuteCommand(SetSelectedFadersValueCommand, value)).AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Checks whether the command to calculate fader can be executed based on given values.
    /// </summary>
    /// <param name="faderValue">The value of the fader to check against other values.</param>
    /// <param name="faderValueMin">The lower bound of values that can be set to the fader.</param>
    /// <param name="faderValueMax">The upper bound of values that can be set to the fader.</param>
    /// <returns>True if the command can be executed, otherwise false.</returns>
    private bool CanExecuteCalculateFaderValueCommand(byte faderValue, byte faderValueMin, byte faderValueMax)
    {
        // Both bounds are inclusive. A valid value clears Message, and an invalid one only logs
        // the range text.
        var canExecute = faderValueMin <= faderValue && faderValue <= faderValueMax;

        if (canExecute)
        {
            Message = string.Empty;
            return canExecute;
        }

        var errorMessage = FindLocalizedStringOrReturnTheKey(ConstStrings.ValueShouldBeInRange);
        // The message text ends with the bounds, for example " (0, 100)." in percent mode.
        errorMessage += $" ({faderValueMin}, {faderValueMax}).";

        UiLogger.LogInfo(errorMessage);
        return canExecute;
    }

    [MemberNotNull(nameof(GetFaderValueLimitsCommand))]
    private void CreateGetFaderValueLimitsCommand()
    {
        GetFaderValueLimitsCommand = ReactiveCommand.Create<Unit, (byte, byte)>(_ => GetLimitsForFaderValue());

        GetFaderValueLimitsCommand.Subscribe(ExecuteGetFaderValueLimitsCommand)
            .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Gets the values of the lower and upper bound of values that can be set to the fader.
    /// </summary>
    /// <returns>The value of the lower and upper limits of the fader to set the fader value.</returns>
    private (byte, byte) GetLimitsForFaderValue()
    {
        return FaderValueInPercent == true
            ? (MinFaderValueConst, MaxFaderValueConstIsPercentageTrue)
            : (MinFaderValueConst, MaxFaderValueConstIsPercentageFalse);
    }

    /// <summary>
    /// Executes a command to get the values of the minimal and maximal fader value.
    /// </summary>
    /// <param name="faderLimits">The minimal fader value and the maximal fader value.</param>
    private void ExecuteGetFaderValueLimitsCommand((byte, byte) faderLimits)
    {
        MinFaderValue = faderLimits.Item1;
        MaxFaderValue = faderLimits.Item2;
    }

    [MemberNotNull(nameof(SetSelectedFadersValueCommand))]
    private void CreateSetSelectedFadersValueCommand()
    {
        SetSelectedFadersValueCommand = ReactiveCommand.Create<byte>(SetSelectedFadersValue);
    }

    /// <summary>
    /// Sends the same raw 0–255 value to every selected fader as a user action.
    /// </summary>
    private void SetSelectedFadersValue(byte value) => SelectedFaders.ForEach(faderViewModel => faderViewModel.SetFaderValueByUserAction(value));

    /// <summary>
    /// Clean the dialog resources.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        // Releases the subscriptions made on the calculate and limits commands.
        Disposables.Dispose();
    }
}
