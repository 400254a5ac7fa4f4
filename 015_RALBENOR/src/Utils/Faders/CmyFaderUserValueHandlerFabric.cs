/*
 * Groups faders into cyan, magenta and yellow handler triples by scanning the fader sequence and
 * trying a six-fader 16-bit part before a three-fader 8-bit part at each position. At each
 * position, Create slices a part and hands it to a per-size factory method. That method uses the
 * colour selectors to pick the first coarse and fine fader for each colour. Handlers are added
 * only when all three colours resolve. Faders that fit no part are skipped and get no handler. The
 * input sequence is counted and re-sliced several times, so it must yield the same faders in the
 * same order on every enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Data.FaderClassificators;
using RALBENOR.Data.FaderSelectors;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Faders;

public sealed class CmyFaderUserValueHandlerFabric : FaderUserValueHandlerFabric, ICmyFaderUserValueHandlerFabric
{
    /// <summary>
    /// Selector factory built with its own classificator factory; it is only read in the
    /// constructor to obtain the six per-colour selectors below.
    /// </summary>
    private readonly IFaderSelectorFabric _fabric = new FaderSelectorFabric(new FaderClassificatorFabric());
    /// <summary>
    /// Coarse and fine selectors for each colour; the coarse ones are also reused by the 8-bit
    /// path, which has no fine channel.
    /// </summary>
    private IFaderSelector CyanCoarseSelector { get; }
    private IFaderSelector _fineCyanSelector { get; }

    private IFaderSelector _coarseMagentaSelector { get; }
    private IFaderSelector _fineMagentaSelector { get; }

    private IFaderSelector _coarseYellowSelector { get; }
    private IFaderSelector _fineYellowSelector { get; }

    public CmyFaderUserValueHandlerFabric()
    {
        CyanCoarseSelector = this._fabric.GetCyanCoarseSelector();
        this._fineCyanSelector = this._fabric.GetCyanFineSelector();

        this._coarseMagentaSelector = this._fabric.GetMagentaCoarseSelector();
        this._fineMagentaSelector = this._fabric.GetMagentaFineSelector();
        
        this._coarseYellowSelector = this._fabric.GetYellowCoarseSelector();
        this._fineYellowSelector = this._fabric.GetYellowFineSelector();
    }
    
    /// <summary>
    /// Pairs each colour's coarse fader with its fine fader through the inherited
    /// CreateFader16BitHandler, and works only on a part of exactly six faders.
    /// </summary>
    public (IFaderUserValueHandler cyanHandler, IFaderUserValueHandler magentaHandler, IFaderUserValueHandler yellowHandler) 
        Create16BitCmyHandlers(IEnumerable<IFaderViewModel> faders)
    {
        IFaderUserValueHandler? handlerC = null;
        IFaderUserValueHandler? handlerM = null;
        IFaderUserValueHandler? handlerY = null;

        // A part of any other length returns three nulls, which TryCreateRgbPartHandlers treats as
        // no match.
        if (faders.Count() == 6)  
        {
            var cyanCoarseFader = this.CyanCoarseSelector.Select(faders).FirstOrDefault();
            var cyanFineFader = this._fineCyanSelector.Select(faders).FirstOrDefault();

            var magentaCoarseFader = this._coarseMagentaSelector.Select(faders).FirstOrDefault();
            var magentaFineFader = this._fineMagentaSelector.Select(faders).FirstOrDefault();
            
            var yellowCoarseFader = this._coarseYellowSelector.Select(faders).FirstOrDefault();
            var yellowFineFader = this._fineYellowSelector.Select(faders).FirstOrDefault();

            // All six faders must be found; a single missing one leaves every handler null, so a
            // partial colour set is never returned.
            if (cyanCoarseFader is not null &&
                cyanFineFader is not null &&
                
                magentaCoarseFader is not null &&
                magentaFineFader is not null &&
                
                yellowCoarseFader is not null &&
                yellowFineFader is not null)
                
            {
                handlerC = CreateFader16BitHandler(cyanCoarseFader, cyanFineFader);
                handlerM = CreateFader16BitHandler(magentaCoarseFader, magentaFineFader);
                handlerY = CreateFader16BitHandler(yellowCoarseFader, yellowFineFader);
            }
        }

        return (handlerC, handlerM, handlerY);
    }


    /// <summary>
    /// Same scheme for 8-bit fixtures: exactly three faders, one coarse fader per colour, with all
    /// three required.
    /// </summary>
    public (IFaderUserValueHandler cyanHandler, IFaderUserValueHandler magentaHandler, IFaderUserValueHandler yellowHandler) 
        Create8BitCmyHandlers(IEnumerable<IFaderViewModel> faders)
    {
        IFaderUserValueHandler? handlerC = null;
        IFaderUserValueHandler? handlerM = null;
        IFaderUserValueHandler? handlerY = null;

        if (faders.Count() == 3)  
        {
            var cyanFader = this.CyanCoarseSelector.Select(faders).FirstOrDefault();

            var magentaFader = this._coarseMagentaSelector.Select(faders).FirstOrDefault();
      
            var yellowFader = this._coarseYellowSelector.Select(faders).FirstOrDefault();

            if (cyanFader is not null &&
        
                magentaFader is not null &&
                
                yellowFader is not null)
                
            {
                handlerC = CreateFader8BitHandler(cyanFader);
                handlerM = CreateFader8BitHandler(magentaFader);
                handlerY = CreateFader8BitHandler(yellowFader);
            }
        }

        return (handlerC, handlerM, handlerY);
    }

    public override IEnumerable<IFaderUserValueHandler> Create(IEnumerable<IFaderViewModel> faders)
    {
        var handlers = new List<IFaderUserValueHandler>();

        // Factories paired with the part length they consume; sorting longest first makes a 16-bit
        // match win over an 8-bit match at the same start index.
        var factoryOrder = new (int partLength, Func<IEnumerable<IFaderViewModel>, (IFaderUserValueHandler cyanHandler, IFaderUserValueHandler magentaHandler, IFaderUserValueHandler yellowHandler)> factory)[]
        {
            (6, Create16BitCmyHandlers),
            (3, Create8BitCmyHandlers)
        }.OrderByDescending(x => x.partLength).ToArray();
        var total = faders.Count();

        const int step = 1;

        // On a match the index jumps past the consumed part, otherwise it moves on by one fader.
        // Example: with 7 faders whose first six form a 16-bit set, the 6-part matches at i = 0, i
        // becomes 5 and then 6, and the single remaining fader is too short for either part.
        for (var i = 0; i < total; i += step)
        {
            var remaining = total - i;

            foreach (var (partLength, factory) in factoryOrder)
            {
                // Parts that would run past the end are skipped rather than truncated.
                if (remaining < partLength) continue;
                if (TryCreateRgbPartHandlers(faders, handlers, partLength, i, factory))
                {
                    // Subtracts step because the for-loop adds it back, so the next scan starts
                    // right after the consumed part.
                    i += partLength - step;
                    break;
                }
            }
        }

        return handlers;
    }

    /// <summary>
    /// Takes partLength faders starting at skipCount and passes them to factory. The handlers are
    /// appended in cyan, magenta, yellow order only when none is null, so the list grows by three
    /// or not at all.
    /// </summary>
    private static bool TryCreateRgbPartHandlers(
        IEnumerable<IFaderViewModel> faders,
        List<IFaderUserValueHandler> handler,
        int partLength,
        int skipCount,
        Func<IEnumerable<IFaderViewModel>, (IFaderUserValueHandler cyanHandler, IFaderUserValueHandler magentaHandler, IFaderUserValueHandler yellowHandler)> factory)
    {
        var hasCreated = false;

        var part = faders.Skip(skipCount).Take(partLength).ToArray();

        var (cyanHandler, magentaHandler, yellowHandler) = factory(part);

        if (cyanHandler is not null &&  magentaHandler is not null && yellowHandler is not null)
        {
            handler.Add(cyanHandler);
            handler.Add(magentaHandler);
            handler.Add(yellowHandler);

            hasCreated = true;
        }

        return hasCreated;
    }
}
