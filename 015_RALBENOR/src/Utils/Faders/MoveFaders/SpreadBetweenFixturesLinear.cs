/*
 * Moves faders into a percent range in one of two ways, chosen by how many fixtures still have
 * handlers. With one fixture, each of its faders is clamped into the range, and a fader already at
 * one end jumps to the other end. With several fixtures, every handler across all of them gets its
 * own evenly spaced percent from minPercent to maxPercent. The constructors build per-fixture
 * handler groups and skip empty ones, and GetIndex2Handlers turns them into the index map that
 * Move walks inside one batch update.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Data;
using RALBENOR.ViewModels.Show;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace RALBENOR.Utils.Faders.MoveFaders;

public sealed class SpreadBetweenFixturesLinear : IFaderMover
{
    private readonly IReadOnlyList<IFaderUserValueHandler> _fadersHandlers;
    private readonly IFaderUserValueHandlerFabric _handlerFabric;
    private readonly Dictionary<int, ImmutableArray<IFaderUserValueHandler>> _fixturesOrderedIndexed2Handlers;
    private readonly RALBENOR.Data.FaderSelectors.IFaderSelector? _faderSelector;
    private readonly IFaderValueConverter _faderValueConverter;

    private Action? _onBatchCompleted;

    public SpreadBetweenFixturesLinear(
        IEnumerable<FixturePresenter> fixtures,
        IFaderValueConverter faderValueConverter,
        RALBENOR.Data.FaderSelectors.IFaderSelector faderSelector,
        IFaderUserValueHandlerFabric handlerFabric)
    {
        Guard.IsNotNull(faderValueConverter);
        Guard.IsNotNull(faderSelector);
        Guard.IsNotNull(handlerFabric);

        _faderValueConverter = faderValueConverter;
        _faderSelector = faderSelector;
        _handlerFabric = handlerFabric;

        var allHandlers = new List<ImmutableArray<IFaderUserValueHandler>>();

        // A null fixtures sequence is treated as empty.
        foreach (var fixture in fixtures ?? [])
        {
            var fixtureHandlers = _handlerFabric
                .Create(fixture.Faders)
                .ToList();

            // The selector receives only this fixture's faders, so selection is judged within each
            // fixture separately.
            var selectedFixtures = _faderSelector
                .Select(fixture.Faders)
                .ToImmutableArray();

            _handlerFabric.LeaveFaderHandlersOnlyForSelectedFaders(fixtureHandlers, selectedFixtures);

            // Fixtures left with no handlers are skipped, so they neither count toward the
            // single-fixture case nor take a slot in the spread.
            if (fixtureHandlers.Count > 0)
            {
                allHandlers.Add(fixtureHandlers.ToImmutableArray());
            }
        }

        _fixturesOrderedIndexed2Handlers = GetIndex2Handlers(allHandlers);

        _fadersHandlers = allHandlers.SelectMany(a => a).ToImmutableArray();
    }

    /// <summary>
    /// Slice-based construction has no selector. Every handler the factory creates is kept, and
    /// empty slices are dropped.
    /// </summary>
    public SpreadBetweenFixturesLinear(
        IReadOnlyList<FaderSlice> fixtureSlices,
        IFaderValueConverter faderValueConverter,
        IFaderUserValueHandlerFabric handlerFabric)
    {
        Guard.IsNotNull(fixtureSlices);
        Guard.IsNotNull(faderValueConverter);
        Guard.IsNotNull(handlerFabric);

        _faderValueConverter = faderValueConverter;
        _faderSelector = null;
        _handlerFabric = handlerFabric;

        var allHandlers = fixtureSlices
            .Select(a => handlerFabric.Create(a.Faders).ToImmutableArray())
            .Where(a => a.Length > 0)
            .ToList();

        _fixturesOrderedIndexed2Handlers = GetIndex2Handlers(allHandlers);

        _fadersHandlers = allHandlers.SelectMany(a => a).ToImmutableArray();
    }

    /// <summary>
    /// With exactly one fixture, key 0 holds its whole group. Otherwise each handler, in fixture
    /// order, gets its own consecutive key holding a one-element array, so Move spaces individual
    /// faders rather than fixtures. For example, fixtures with 2 and 3 handlers give keys 0 to 4,
    /// and no fixtures give an empty map.
    /// </summary>
    private static Dictionary<int, ImmutableArray<IFaderUserValueHandler>> GetIndex2Handlers(List<ImmutableArray<IFaderUserValueHandler>> allHandlers)
    {
        var result = new Dictionary<int, ImmutableArray<IFaderUserValueHandler>>();

        if (allHandlers.Count == 1)
        {
            result[0] = allHandlers[0];
        }
        else
        {
            foreach (var handler in allHandlers.SelectMany(a => a))
            {
                // result.Count is the next free key, which keeps the keys contiguous from 0 for
                // Move's index loop.
                result[result.Count] = [handler];
            }
        }

        return result;
    }

    public IReadOnlyList<IFaderUserValueHandler> Handlers => _fadersHandlers;
    private IFaderUserValueHandlerFabric HandlerFabric => _handlerFabric;
    private RALBENOR.Data.FaderSelectors.IFaderSelector? FaderSelector => _faderSelector;
    private IFaderValueConverter FaderValueConverter => _faderValueConverter;

    public Action? OnBatchCompleted
    {
        get => _onBatchCompleted;
        set => _onBatchCompleted = value;
    }

    public void Move(double minPercent, double maxPercent)
    {
        // This count is 1 for a single fixture and otherwise the total number of handlers. It is
        // never 1 when there are several fixtures, because every group holds at least one handler.
        int fixturesCount = _fixturesOrderedIndexed2Handlers.Count;

        using (FaderBatchUpdateContext.Begin(OnBatchCompleted))
        {
            if (fixturesCount == 1)
            {
                var handlers = _fixturesOrderedIndexed2Handlers[0];

                for (int i = 0; i < handlers.Length; i++)
                {
                    var handler = handlers[i];

                    // Both ends are converted separately for each handler, because ConvertToValue
                    // depends on the handler.
                    var minValue = _faderValueConverter.ConvertToValue(minPercent, handler);
                    var maxValue = _faderValueConverter.ConvertToValue(maxPercent, handler);
                    var prevValue = handler.UserValue;

                    double newValue;
                    // Branch order matters. Values outside the range are clamped first, then a
                    // value at either end (compared to 4 digits) jumps to the opposite end, and a
                    // value strictly inside stays put. Example: if the ends convert to 0 and 255,
                    // a fader at 0 goes to 255, a repeated Move sends it back to 0, and a fader at
                    // 120 stays.
                    if (prevValue < minValue)
                    {
                        newValue = minValue;
                    }
                    else if (prevValue > maxValue)
                    {
                        newValue = maxValue;
                    }
                    else if (Utils.Equals4DigitPrecision(prevValue, minValue))
                    {
                        newValue = maxValue;
                    }
                    else if (Utils.Equals4DigitPrecision(prevValue, maxValue))
                    {
                        newValue = minValue;
                    }
                    else
                    {
                        newValue = prevValue;
                    }

                    handler.UserValue = newValue;
                }
            }
            else if (fixturesCount > 1)
            {
                // The count is at least 2 here, so the division is safe. Example: 5 entries over 0
                // to 100 give a step of 25 and percents 0, 25, 50, 75 and 100.
                var step = (maxPercent - minPercent) / (fixturesCount - 1);

                for (int i = 0; i < fixturesCount; i++)
                {
                    var percent = i * step + minPercent;

                    var handlers = _fixturesOrderedIndexed2Handlers[i];
                    for (int j = 0; j < handlers.Length; j++)
                    {
                        var handler = handlers[j];
                        var newValue = _faderValueConverter.ConvertToValue(percent, handler);
                        handler.UserValue = newValue;
                    }
                }
            }

            // if there is only 0 fixtures then do nothing
        }
    }
}
