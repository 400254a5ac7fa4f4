/*
 * Moves a group of faders into a new percent range while keeping each one's relative position at
 * the time the mover was built. Either constructor turns the faders into handlers through the
 * factory and stores, for each handler, where its current percent lies between the group's lowest
 * and highest percent, as a fraction from 0 to 1. Move then maps those fractions onto the
 * requested range inside one batch update. If every handler starts at the same percent, Move
 * spreads them evenly in list order instead.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Data;
using RALBENOR.Data.FaderSelectors;
using RALBENOR.ViewModels.Show;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace RALBENOR.Utils.Faders.MoveFaders;

public sealed class ProportionalSpreadBetweenFaders : IFaderMover
{
    private readonly ImmutableArray<IFaderUserValueHandler> _fadersHandlers;
    private readonly IFaderUserValueHandlerFabric _handlerFabric;
    private readonly IFaderValueConverter _faderValueConverter;
    private readonly IDictionary<IFaderUserValueHandler, double> _handler2Percent;
    private readonly bool _allPercentsAreZero;

    private Action? _onBatchCompleted;

    public ProportionalSpreadBetweenFaders(
        IEnumerable<FixturePresenter>? fixtures,
        IFaderSelector faderSelector,
        IFaderValueConverter faderValueConverter,
        IFaderUserValueHandlerFabric handlerFabric)
    {
        Guard.IsNotNull(faderSelector);
        Guard.IsNotNull(faderValueConverter);
        Guard.IsNotNull(handlerFabric);

        _fadersHandlers = ImmutableArray<IFaderUserValueHandler>.Empty;
        _faderValueConverter = faderValueConverter;
        _handlerFabric = handlerFabric;
        _handler2Percent = new Dictionary<IFaderUserValueHandler, double>();

        // With null fixtures the handler list stays empty, so Move only opens and closes the batch
        // context.
        if (fixtures is { })
        {
            var allFixturesHandlers = fixtures
                .SelectMany(a => _handlerFabric.Create(a.Faders))
                .ToList();

            var allFaders = allFixturesHandlers
                .SelectMany(a => a.Faders)
                .ToArray();

            var selectedFaders = faderSelector.Select(allFaders).ToImmutableArray();

            // Handlers is taken from this list only after the call, so any change the factory
            // makes to the list is reflected in Handlers.
            _handlerFabric.LeaveFaderHandlersOnlyForSelectedFaders(allFixturesHandlers, selectedFaders);

            _fadersHandlers = allFixturesHandlers.ToImmutableArray();

            var (min, max) = FaderValueConverter.GetLimitsInPercent(Handlers);
            var range = max - min;
            _allPercentsAreZero = range == 0;

            foreach (var handler in Handlers)
            {
                var percent = _faderValueConverter.ConvertToPercent(handler, handler.UserValue);
                // Example: with limits 20 and 80, a handler at 50 percent gets (50-20)/60 = 0.5.
                // When every handler has the same percent, all of them get 0.5.
                var relativePos = range == 0 ? 0.5 : (percent - min) / range;

                // A NaN position, for instance from a NaN percent, stops construction so it never
                // reaches Move.
                if (double.IsNaN(relativePos))
                {
                    throw new InvalidOperationException();
                }

                // Dictionary.Add throws if the same handler appears twice.
                _handler2Percent.Add(handler, relativePos);
            }
        }
    }

    /// <summary>
    /// Slice-based construction uses no selector. Every handler the factory creates is kept, and
    /// relative positions are computed the same way as in the fixture constructor.
    /// </summary>
    public ProportionalSpreadBetweenFaders(
        IReadOnlyList<FaderSlice> fixtureSlices,
        IFaderValueConverter faderValueConverter,
        IFaderUserValueHandlerFabric handlerFabric)
    {
        Guard.IsNotNull(fixtureSlices);
        Guard.IsNotNull(faderValueConverter);
        Guard.IsNotNull(handlerFabric);

        _faderValueConverter = faderValueConverter;
        _handlerFabric = handlerFabric;
        _handler2Percent = new Dictionary<IFaderUserValueHandler, double>();

        var allHandlers = new List<IFaderUserValueHandler>();

        foreach (var slice in fixtureSlices)
        {
            var handlers = _handlerFabric.Create(slice.Faders);

            allHandlers.AddRange(handlers);
        }

        _fadersHandlers = allHandlers.ToImmutableArray();

        var (min, max) = _faderValueConverter.GetLimitsInPercent(Handlers);
        var range = max - min;
        _allPercentsAreZero = range == 0;

        foreach (var handler in Handlers)
        {
            var percent = _faderValueConverter.ConvertToPercent(handler, handler.UserValue);
            var relativePos = range == 0 ? 0.5 : (percent - min) / range;

            if (double.IsNaN(relativePos))
            {
                throw new InvalidOperationException();
            }

            _handler2Percent.Add(handler, relativePos);
        }
    }

    public IReadOnlyList<IFaderUserValueHandler> Handlers => _fadersHandlers;
    private IFaderUserValueHandlerFabric HandlerFabric => _handlerFabric;
    private IFaderValueConverter FaderValueConverter => _faderValueConverter;

    public Action? OnBatchCompleted
    {
        get => _onBatchCompleted;
        set => _onBatchCompleted = value;
    }

    /// <summary>
    /// Example: for the range 10 to 90, a stored fraction of 0.25 gives 80*0.25+10 = 30 percent,
    /// which the converter turns into the handler's value.
    /// </summary>
    public void Move(double minPercent, double maxPercent)
    {
        var rangePercent = maxPercent - minPercent;
        var handlersCount = Handlers.Count;

        // fallback case - all faders start at the same percentage, so spread them linearly
        var useFallbackLinearCase =
            _allPercentsAreZero &&
            rangePercent > 0 &&
            handlersCount > 1;

        // Example: three handlers spread over 0 to 100 get a step of 50, giving 0, 50 and 100.
        // With an empty target range or a single handler, the normal path places equal-percent
        // handlers at the range midpoint, because their fraction is 0.5.
        var fallbackStep = useFallbackLinearCase ? rangePercent / (handlersCount - 1) : 0;

        // Every write happens inside one batch context, which receives whatever OnBatchCompleted
        // callback was set before Move was called.
        using (FaderBatchUpdateContext.Begin(_onBatchCompleted))
        {
            for (var i = 0; i < handlersCount; i++)
            {
                var handler = Handlers[i];

                double percent;

                if (useFallbackLinearCase)
                {
                    percent = i * fallbackStep + minPercent;
                }
                else
                {
                    // Every handler in Handlers was added to this dictionary during construction,
                    // so the lookup finds it.
                    var relPos = _handler2Percent[handler];
                    percent = rangePercent * relPos + minPercent;
                }

                var value = _faderValueConverter.ConvertToValue(percent, handler);

                handler.UserValue = value;
            }
        }
    }
}
