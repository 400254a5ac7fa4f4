/*
 * Runs a timed fade of fader values toward their user-set targets, plus an optional
 * scene-parameter fade, on each background worker tick. SetFadeInInterval restarts the shared
 * stopwatch and SetFadersToFadeIn gets handlers from the fabric using the interval current at that
 * call, so the interval should be set first. Each WorkStep passes the stopwatch's elapsed time to
 * every handler and to the parameter assistant. Once elapsed exceeds the interval, FinalFadeTick
 * is called and the fade state is cleared. A FadingHandler records its wrapped value as the start
 * and moves it linearly toward the target.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils.Fading;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Data;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.Logger;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Fading
{
    public sealed class FadingController : SystemTimerBackgroundWorker, IFadingController
    {
        /// <summary>
        /// Null or empty means no fader fade is pending; both IsFading and WorkStep test this.
        /// </summary>
        private IList<IFaderViewModel>? _faders;
        /// <summary>
        /// Handlers for the current faders, reset to empty when the fade finishes.
        /// </summary>
        private IEnumerable<IFadingHandler> _adders = Enumerable.Empty<IFadingHandler>();
        private ISceneParametersFadingAssistant? _parametersForFading;
        /// <summary>
        /// Restarted only in SetFadeInInterval, so faders set without a new interval continue on
        /// the old clock.
        /// </summary>
        private readonly Stopwatch _innerStopwatch = new Stopwatch();
        private TimeSpan _fadeInInterval;
        private readonly RALBENOR.IFabric _fabric;

        public FadingController(ITimingProvider timingProvider, IRalbenorLogger logger, int workingIntervalMilliseconds, RALBENOR.IFabric fabric) : base(timingProvider, logger, workingIntervalMilliseconds)
        {
            Guard.IsNotNull(fabric);

            _fabric = fabric;
        }



        public bool IsFading
        {
            get
            {
                var faders = _faders;
                if (faders != null && faders.Count > 0)
                    return true;

                return _parametersForFading != null;
            }
        }



        public void StopFading()
        {
            // A zero interval makes the immediate WorkStep take the final branch as soon as any
            // time has elapsed since the last restart.
            _fadeInInterval = TimeSpan.Zero;
            WorkStep();
        }



        public void SetFadersToFadeIn(IList<IFaderViewModel> faders)
        {
            _faders = faders;

            // The handlers receive the interval value held at this call.
            var fadingHandlers = _fabric.GetFadingHandlers(faders, _fadeInInterval);
            _adders = fadingHandlers;
        }



        public void SetFadeInInterval(TimeSpan fadeInInterval)
        {
            _fadeInInterval = fadeInInterval;
            _innerStopwatch.Restart();
        }



        public void SetParametersToFadeIn(ISceneParametersFadingAssistant fadingAssistant)
        {
            _parametersForFading = fadingAssistant;
        }



        public override void WorkStep()
        {
            // Snapshots the fields, and the Equals checks below compare each snapshot with the
            // live field, so work for a fade that was replaced during the step is skipped.
            var faders = _faders;
            var faderHandlers = _adders;
            var parameters = _parametersForFading;

            if (faders?.Any() != true && parameters is null)
                return;

            var elapsed = _innerStopwatch.Elapsed;
            // Example: with a 2 s interval, 2.05 s elapsed finishes the fade, but exactly 2 s
            // still takes a normal step.
            if (elapsed > _fadeInInterval)
            {
                if(faders != null && faders.Count > 0)
                    for (int i = 0; i < faders.Count; i++)
                    {
                        if (faders.Equals(_faders))
                            faders[i].FinalFadeTick();
                    }
                

                if (parameters is not null && parameters.Equals(_parametersForFading))
                    parameters.FinalFadeTick();

                // Clears state only if the same list is still current, so a fade set during
                // finalization is kept.
                if (faders != null && faders.Equals(_faders))
                {
                    _adders = Enumerable.Empty<IFadingHandler>();
                    _faders = null;
                }

                if (parameters is not null && parameters.Equals(_parametersForFading))
                    _parametersForFading = null;
                return;
            }

            
            // Parallel.ForEach runs the handlers concurrently, so no handler may depend on
            // another.
            if(faderHandlers.Any() == true)
                Parallel.ForEach(faderHandlers, a =>
                {
                    if (faders?.Equals(_faders) == true)
                        a.FadeStep(elapsed);
                });
                

            if (parameters is not null)
                if (parameters.Equals(_parametersForFading) == true)
                    parameters.FadeStep(elapsed);
        }
    }

    /// <summary>
    /// Interpolates one wrapped value from the start captured at construction toward the wrapper's
    /// current target.
    /// </summary>
    public sealed class FadingHandler : IFadingHandler
    {
        private readonly double _startPoint;
        private readonly IFadingHandler _assistant;
        private readonly TimeSpan _duration;
        private readonly IFadingWrapper _fadingWrapper;

        double StartPoint => _startPoint;
        IFadingHandler Assistant => _assistant;

        public FadingHandler(IFadingWrapper fadingWrapper, TimeSpan duration, IFadingHandler? selfAssistant = null)
        {
            Guard.IsNotNull(fadingWrapper, nameof(fadingWrapper));

            _fadingWrapper = fadingWrapper;
            _duration = duration;
            // Without an assistant the handler computes its own points. Passing one lets GetPoint
            // come from elsewhere.
            selfAssistant ??= this;
            _assistant = selfAssistant;
            // The start is read once, so later changes to the value do not move it.
            _startPoint = fadingWrapper.GetStartPoint();
        }


        public TimeSpan Duration => _duration;
        public IFadingWrapper FadingWrapper => _fadingWrapper;



        /// <summary>
        /// Example: start 0.2, target 0.8, 1000 ms duration, 250 ms elapsed gives fraction 0.25 and
        /// point 0.35. The fraction is not clamped, so elapsed beyond the duration overshoots the
        /// target.
        /// </summary>
        public double GetPoint(TimeSpan elapsed)
        {
            var dstart = StartPoint;

            // The target is re-read on each call, so a changed user value redirects the fade.
            var dtarget = FadingWrapper.GetTargetPoint();
            // A zero duration jumps straight to the target.
            double fraction = Duration.TotalMilliseconds == 0 
                ? 1 
                : elapsed.TotalMilliseconds / Duration.TotalMilliseconds;

            double delta = (dtarget - dstart) * fraction;
            return dstart + delta;
        }



        public void FadeStep(TimeSpan elapsed)
        {
            var point = Assistant.GetPoint(elapsed);
            // A NaN point leaves the value unchanged.
            if(!double.IsNaN(point))
                FadingWrapper.SetPoint(point);
        }
    }

    /// <summary>
    /// Adapts a fader handler: its Value is both the start and the value written, and its UserValue
    /// is the target.
    /// </summary>
    public sealed class FadingWrapper : IFadingWrapper
    {
        private readonly IFaderUserValueHandler _faderHandler;

        public FadingWrapper(RALBENOR.Avalonia.Utils.Faders.IFaderUserValueHandler faderHandler)
        {
            Guard.IsNotNull(faderHandler, nameof(faderHandler));

            _faderHandler = faderHandler;
        }

        public IFaderUserValueHandler FaderHandler => _faderHandler;

        public double GetStartPoint() => FaderHandler.Value;

        public double GetTargetPoint() => FaderHandler.UserValue;

        public void SetPoint(double value)
        {
            FaderHandler.Value = value;
        }
    }
}
