/*
 * Fades scene parameters from their old values to their new values over a fixed duration. The
 * constructor pairs each new parameter with an old one of the same name and rewinds the new model
 * to the old value. A caller then drives FadeStep with the elapsed time and ends with
 * FinalFadeTick to snap every parameter to its target. Each write is skipped once the model holds
 * a value other than the one this assistant last wrote, so an outside edit halts fading for that
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils.Fading;
using RALBENOR.Data;
using RALBENOR.Models.LedMapping;

namespace RALBENOR.Utils.Fading;

public sealed class SceneParametersFadingAssistant : ISceneParametersFadingAssistant
{
    /// <summary>
    /// Fade state keyed by parameter name; a later new parameter with a repeated name replaces the
    /// earlier entry.
    /// </summary>
    private readonly Dictionary<string, FadingData> _fadingData;
    private readonly TimeSpan _fadingDuration;
    private readonly ITimingProvider _timingProvider;
    private readonly ISceneParametersFadingAssistant _selfAssistant;

    public SceneParametersFadingAssistant(IEnumerable<IOpenGlSceneParameterViewModel>? oldParameters,
        IEnumerable<IOpenGlSceneParameterViewModel>? newParameters, TimeSpan duration, IFabric fabric,
        ISceneParametersFadingAssistant? selfAssistant = null)
    {
        Guard.IsNotNull(fabric);
        _fadingData = new();
        _fadingDuration = duration;
        _timingProvider = fabric.GetTimingProvider();
        _selfAssistant = selfAssistant ?? this;
        // With either list missing the dictionary stays empty, so FadeStep and FinalFadeTick do
        // nothing.
        if (oldParameters is null || newParameters is null) { return; }

        // ToDictionary throws if two old parameters share a name.
        var oldParametersDict = oldParameters
            .Where(p => p?.Name?.InitialValue is not null)
            .ToDictionary(p => p.Name.InitialValue, p => p);
        
        foreach (var newParameter in newParameters)
        {
            var isInvalidParameter = string.IsNullOrEmpty(newParameter?.Name?.InitialValue);
            if (isInvalidParameter) { continue; }
            var toValue = newParameter!.Value;
            var parameterName = newParameter.Name.InitialValue;
            // A parameter with no old counterpart gets From equal to To, so its value never moves.
            var fromValue = oldParametersDict.TryGetValue(parameterName, out var oldSceneParameter)
                ? oldSceneParameter.Value
                : toValue;
            
            // CurrentValue starts as the model's present value, so the following SetCurrentValue
            // passes its guard and rewinds the model to fromValue.
            var data = new FadingData(fromValue, toValue, newParameter)
            {
                CurrentValue = newParameter.Value
            };
            SetCurrentValue(data, fromValue);
            data.ModelToFade.Value = fromValue;

            _fadingData[parameterName] = data;
        }
    }

    public void FadeStep(TimeSpan elapsed)
    {
        double step;
        byte valueToSet;

        var elementCount = _fadingData.Count;
        if (elementCount <= 0)
        {
            return;
        }
        // A zero or negative duration jumps straight to the target. For example, 250 ms elapsed of
        // 1000 ms gives progress 0.25, and From 100 to To 200 yields 125.
        var progress = _fadingDuration.TotalMilliseconds > 0
            ? Math.Clamp(elapsed.TotalMilliseconds / _fadingDuration.TotalMilliseconds, 0.0, 1.0)
            : 1.0;

        foreach (var fadingData in _fadingData.Values)
        {
            step = fadingData.To - fadingData.From;
            // Math.Round rounds midpoints to even.
            valueToSet = (byte)Math.Clamp(Math.Round(fadingData.From + step * progress), 0, 255);
            SetCurrentValue(fadingData, valueToSet);
        }
    }

    public void FinalFadeTick()
    {
        if (_fadingData.Count <= 0) { return; }

        foreach (var fadingData in _fadingData.Values)
        {
            SetCurrentValue(fadingData, fadingData.To);
        }
    }

    private static void SetCurrentValue(FadingData fadingData, byte newValue)
    {
        var lastValueOfModel = fadingData.ModelToFade
            .BackgroundThreadSafeValue;

        var previousValue = fadingData.CurrentValue;

        // A mismatch means something else changed the model. CurrentValue is then left unchanged,
        // so every later call also returns here.
        var isValueChanged = lastValueOfModel != previousValue;
        if (isValueChanged) { return; }

        fadingData.ModelToFade.SetValueFromTheBackgroundThread(newValue);

        fadingData.CurrentValue = newValue;
    }

    private sealed class FadingData
    {
        public byte From { get; init; }
        public byte To { get; init; }

        public IOpenGlSceneParameterViewModel ModelToFade { get; init; }

        /// <summary>
        /// Last value this assistant wrote to the model.
        /// </summary>
        public byte CurrentValue { get; set; }

        public FadingData(byte from, byte to, IOpenGlSceneParameterViewModel modelToFade)
        {
            From = from;
            To = to;
            ModelToFade = modelToFade;
            CurrentValue = from;
        }
    }
}
