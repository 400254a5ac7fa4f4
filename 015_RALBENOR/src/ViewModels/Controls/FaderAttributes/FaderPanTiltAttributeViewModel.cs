/*
 * Combines the pan, tilt and pan/tilt-speed fader range view models of a fixture control into one
 * panel state. The constructor builds one child view model per channel type, each fed by a
 * selector for that channel type from a shared selector factory. ChangeFadersClassified passes
 * each child the classification slices for its own channel type, then sets IsAvailable from the
 * pan and tilt children. The reset commands write a fixed percent into the pan and tilt children.
 * Dispose releases the shared disposable container once.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Reactive.Disposables;
using RALBENOR.Data;
using RALBENOR.Data.FaderClassificators;
using RALBENOR.Data.FaderSelectors;
using RALBENOR.Data.Faders;
using RALBENOR.Data.Fixtures;
using RALBENOR.DependencyInjection;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Show;
using JetBrains.Annotations;
using ReactiveUI;

namespace RALBENOR.ViewModels.Controls.FaderAttributes
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public sealed class FaderPanTiltAttributeViewModel : ReactiveObject, IFaderPanTiltAttributeViewModel
    {
        /// <summary>
        /// Set after the first disposal, so Dispose(bool) does its work at most once, whether it is
        /// reached from Dispose() or from the finalizer.
        /// </summary>
        private bool _isDisposed;

        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        private readonly double _percentMin = 0;

        private readonly double _percentMax = 100;

        private double _panPercentLow = 0;

        private double _panPercentHi;

        private double _tiltPercentLow = 0;

        private double _tiltPercentHi;

        private readonly IFaderRangeAttributeViewModel _panViewModel;

        private readonly IFaderRangeAttributeViewModel _tiltViewModel;

        private readonly IFaderRangeAttributeViewModel _speedViewModel;

        private bool _isFineMovement;

        private readonly ICommand _resetPanCommand;

        private readonly ICommand _resetTiltCommand;

        private readonly ICommand _resetHomeCommand;

        private bool _isAvailable;

        public FaderPanTiltAttributeViewModel(ViewModelServices services)
        {
            // One factory serves all three selectors. Each child view model gets its selector, its
            // display label and the channel type it manages.
            FaderSelectorFabric selectorFabric = new FaderSelectorFabric(new FaderClassificatorFabric());

            IFaderSelector panFaders = selectorFabric.GetFaderByChannelTypeSelector(ChannelType.Pan);
            _panViewModel = new FaderRangeAttributeViewModel(services, panFaders, "Pan", ChannelType.Pan);

            IFaderSelector tiltFaders = selectorFabric.GetFaderByChannelTypeSelector(ChannelType.Tilt);
            _tiltViewModel = new FaderRangeAttributeViewModel(services, tiltFaders, "Tilt", ChannelType.Tilt);

            IFaderSelector speedFaders = selectorFabric.GetFaderByChannelTypeSelector(ChannelType.PanTiltSpeed);
            _speedViewModel = new FaderRangeAttributeViewModel(services, speedFaders, "P/T Speed", ChannelType.PanTiltSpeed);

            // Each command wraps a private method, and ResetHome reuses the pan and tilt resets.
            _resetPanCommand = ReactiveCommand.Create(ResetPan);

            _resetTiltCommand = ReactiveCommand.Create(ResetTilt);

            _resetHomeCommand = ReactiveCommand.Create(ResetHome);
        }

        /// <summary>
        /// PercentMin and PercentMax are the fixed bounds, 0 and 100, of the percent scale shown in
        /// the view.
        /// </summary>
        public double PercentMin => _percentMin;

        public double PercentMax => _percentMax;


        public double PanPercentLow
        {
            get => _panPercentLow;
            set => this.RaiseAndSetIfChanged(ref _panPercentLow, value);
        }

        public double PanPercentHi
        {
            get => _panPercentHi;
            set
            {
                // Change notification fires only when Utils.Equals4DigitPrecision reports that the
                // stored and new values differ. PanPercentLow instead uses the exact comparison in
                // RaiseAndSetIfChanged.
                if (!Utils.Utils.Equals4DigitPrecision(_panPercentHi, value))
                {
                    _panPercentHi = value;
                    this.RaisePropertyChanged();
                }
            }
        }

        public double TiltPercentLow
        {
            get => _tiltPercentLow;
            set
            {
                if (!Utils.Utils.Equals4DigitPrecision(_tiltPercentLow, value))
                {
                    _tiltPercentLow = value;
                    this.RaisePropertyChanged();
                }
            }
        }

        public double TiltPercentHi
        {
            get => _tiltPercentHi;
            set
            {
                if (!Utils.Utils.Equals4DigitPrecision(_tiltPercentHi, value))
                {
                    _tiltPercentHi = value;
                    this.RaisePropertyChanged();
                }
            }
        }

        public IFaderRangeAttributeViewModel PanViewModel => _panViewModel;

        public IFaderRangeAttributeViewModel TiltViewModel => _tiltViewModel;

        public IFaderRangeAttributeViewModel SpeedViewModel => _speedViewModel;

        public bool IsFineMovement
        {
            get => _isFineMovement;
            set => this.RaiseAndSetIfChanged(ref _isFineMovement, value);
        }

        public ICommand ResetPanCommand => _resetPanCommand;

        public ICommand ResetTiltCommand => _resetTiltCommand;

        public ICommand ResetHomeCommand => _resetHomeCommand;

        private void ResetPan()
        {
            // Both ends of the pan range get the same value. For example, with 50 the child
            // receives low 50 and high 50.
            double val = GetLowHiVal(PanViewModel);
            PanViewModel.SetPercentRange(val, val);
        }

        private void ResetTilt()
        {
            double val = GetLowHiVal(TiltViewModel);
            TiltViewModel.SetPercentRange(val, val);
        }

        private void ResetHome()
        {
            // Pan is reset before tilt, each through SetPercentRange on its own child view model.
            ResetPan();
            ResetTilt();
        }

        /// <summary>
        /// Returns 50 for every child. That is the midpoint of PercentMin 0 and PercentMax 100.
        /// </summary>
        private double GetLowHiVal(IFaderRangeAttributeViewModel vm)
        {
            return 50d;
        }

        public bool IsAvailable
        {
            get => _isAvailable;
            // The setter is internal and is set by ChangeFadersClassified. Notification fires only
            // when the value actually changes.
            internal set
            {
                if (_isAvailable != value)
                {
                    _isAvailable = value;
                    this.RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// The casts hold because the constructor assigns FaderRangeAttributeViewModel instances to
        /// these readonly fields. Each child gets only the slices for its own channel type,
        /// together with the same fixtures and move mode.
        /// </summary>
        public void ChangeFadersClassified(FaderClassification classification, IReadOnlyList<FixturePresenter> fixtures, FaderMoveMode mode)
        {
            ((FaderRangeAttributeViewModel)PanViewModel).ChangeFadersClassified(classification.GetSlices(ChannelType.Pan), fixtures, mode);
            ((FaderRangeAttributeViewModel)TiltViewModel).ChangeFadersClassified(classification.GetSlices(ChannelType.Tilt), fixtures, mode);
            ((FaderRangeAttributeViewModel)SpeedViewModel).ChangeFadersClassified(classification.GetSlices(ChannelType.PanTiltSpeed), fixtures, mode);
            // Read only after all three children have been updated. The panel is available if pan
            // or tilt is available, so a speed channel on its own leaves IsAvailable false.
            IsAvailable = PanViewModel.IsAvailable || TiltViewModel.IsAvailable;
        }

        private void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;

            _disposables.Dispose();
            _isDisposed = true;
        }

        ~FaderPanTiltAttributeViewModel()
        {
            // Both the finalizer and Dispose() do the same work in Dispose(bool), guarded by
            // _isDisposed.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Once disposal has run, this stops the finalizer from calling Dispose(false) again
            // later.
            GC.SuppressFinalize(this);
        }
    }
}
