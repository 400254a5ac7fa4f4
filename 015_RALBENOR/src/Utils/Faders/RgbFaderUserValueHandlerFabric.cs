/*
 * Builds value handlers for an RGB colour made of one coarse fader per channel and optionally one
 * fine fader each. It picks the faders by colour role through six selectors, not by the pair
 * metadata that the base grouping uses. The selectors are created once in the constructor and
 * shared by all calls, and each method takes the first fader each selector returns. The two
 * fixed-size methods give all three handlers or none, while Create mixes 8-bit and 16-bit handling
 * per channel.
 */
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Data.FaderClassificators;
using RALBENOR.Data.FaderSelectors;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Faders
{
    public sealed class RgbFaderUserValueHandlerFabric
        : FaderUserValueHandlerFabric, IRgbFaderUserValueHandlerFabric
    {
        private readonly IFaderSelectorFabric _selectorFabric;
        private readonly IFaderSelector _redCoarseSelector;
        private readonly IFaderSelector _redFineSelector;
        private readonly IFaderSelector _greenCoarseSelector;
        private readonly IFaderSelector _greenFineSelector;
        private readonly IFaderSelector _blueCoarseSelector;
        private readonly IFaderSelector _blueFineSelector;

        /// <summary>
        /// A fresh selector fabric is built here rather than passed in, and the six selectors are
        /// fetched from it once.
        /// </summary>
        public RgbFaderUserValueHandlerFabric()
        {
            _selectorFabric = new FaderSelectorFabric(
                new FaderClassificatorFabric());

            _redCoarseSelector = _selectorFabric.GetRedCoarseSelector();
            _redFineSelector = _selectorFabric.GetRedFineSelector();
            _greenCoarseSelector = _selectorFabric.GetGreenCoarseSelector();
            _greenFineSelector = _selectorFabric.GetGreenFineSelector();
            _blueCoarseSelector = _selectorFabric.GetBlueCoarseSelector();
            _blueFineSelector = _selectorFabric.GetBlueFineSelector();
        }

        private IFaderSelectorFabric SelectorFabric => _selectorFabric;
        private IFaderSelector RedCoarseSelector => _redCoarseSelector;
        private IFaderSelector RedFineSelector => _redFineSelector;
        private IFaderSelector GreenCoarseSelector => _greenCoarseSelector;
        private IFaderSelector GreenFineSelector => _greenFineSelector;
        private IFaderSelector BlueCoarseSelector => _blueCoarseSelector;
        private IFaderSelector BlueFineSelector => _blueFineSelector;

        /// <summary>
        /// Needs exactly six faders and a match for all six roles. If the count differs or any role
        /// is missing, the result is three nulls, never a partial set. The input is enumerated once
        /// for the count and once per selector.
        /// </summary>
        public (IFaderUserValueHandler, IFaderUserValueHandler, IFaderUserValueHandler) Create16BitRgbHandlers(
            IEnumerable<IFaderViewModel> faders)
        {
            IFaderUserValueHandler redHandler = null;
            IFaderUserValueHandler greenHandler = null;
            IFaderUserValueHandler blueHandler = null;

            if (faders.Count() == 6)
            {
                var redCoarse = RedCoarseSelector.Select(faders).FirstOrDefault();
                var redFine = RedFineSelector.Select(faders).FirstOrDefault();
                var greenCoarse = GreenCoarseSelector.Select(faders).FirstOrDefault();
                var greenFine = GreenFineSelector.Select(faders).FirstOrDefault();
                var blueCoarse = BlueCoarseSelector.Select(faders).FirstOrDefault();
                var blueFine = BlueFineSelector.Select(faders).FirstOrDefault();

                if (
                    redCoarse != null &&
                    redFine != null &&
                    greenCoarse != null &&
                    greenFine != null &&
                    blueCoarse != null &&
                    blueFine != null)
                {
                    // Coarse goes in as the most significant part and fine as the least, for each
                    // colour.
                    redHandler = CreateFader16BitHandler(redCoarse, redFine);
                    greenHandler = CreateFader16BitHandler(greenCoarse, greenFine);
                    blueHandler = CreateFader16BitHandler(blueCoarse, blueFine);
                }
            }

            return (redHandler, greenHandler, blueHandler);
        }

        /// <summary>
        /// Needs exactly three faders, matched only by the coarse selectors. Otherwise it returns
        /// three nulls.
        /// </summary>
        public (IFaderUserValueHandler, IFaderUserValueHandler, IFaderUserValueHandler) Create8BitRgbHandlers(
            IEnumerable<IFaderViewModel> faders)
        {
            IFaderUserValueHandler redHandler = null;
            IFaderUserValueHandler greenHandler = null;
            IFaderUserValueHandler blueHandler = null;

            if (faders.Count() == 3)
            {
                var redFader = RedCoarseSelector.Select(faders).FirstOrDefault();
                var greenFader = GreenCoarseSelector.Select(faders).FirstOrDefault();
                var blueFader = BlueCoarseSelector.Select(faders).FirstOrDefault();

                if (redFader != null && greenFader != null && blueFader != null)
                {
                    redHandler = CreateFader8BitHandler(redFader);
                    greenHandler = CreateFader8BitHandler(greenFader);
                    blueHandler = CreateFader8BitHandler(blueFader);
                }
            }

            return (redHandler, greenHandler, blueHandler);
        }

        /// <summary>
        /// Overrides the base grouping: only the colour roles count, the number of faders is not
        /// checked, and faders matching no role get no handler. The input is copied to an array
        /// first so the six selectors don't each enumerate it again. A null input throws here
        /// instead of giving an empty list.
        /// </summary>
        public override IEnumerable<IFaderUserValueHandler> Create(
            IEnumerable<IFaderViewModel> faders)
        {
            var fadersArray = faders.ToArray();

            var redCoarse = RedCoarseSelector.Select(fadersArray).FirstOrDefault();
            var redFine = RedFineSelector.Select(fadersArray).FirstOrDefault();
            var greenCoarse = GreenCoarseSelector.Select(fadersArray).FirstOrDefault();
            var greenFine = GreenFineSelector.Select(fadersArray).FirstOrDefault();
            var blueCoarse = BlueCoarseSelector.Select(fadersArray).FirstOrDefault();
            var blueFine = BlueFineSelector.Select(fadersArray).FirstOrDefault();

            // All three coarse faders are required; without them no handler is made at all, even
            // for the colours that were found.
            if (redCoarse == null || greenCoarse == null || blueCoarse == null)
            {
                return Enumerable.Empty<IFaderUserValueHandler>();
            }

            // Always three handlers in red, green, blue order, each 16-bit when that colour's fine
            // fader was found and 8-bit otherwise. Example: coarse faders for all three plus only
            // a green fine fader give 8-bit red, 16-bit green and 8-bit blue.
            return new List<IFaderUserValueHandler>
            {
                redFine != null
                    ? CreateFader16BitHandler(redCoarse, redFine)
                    : CreateFader8BitHandler(redCoarse),

                greenFine != null
                    ? CreateFader16BitHandler(greenCoarse, greenFine)
                    : CreateFader8BitHandler(greenCoarse),

                blueFine != null
                    ? CreateFader16BitHandler(blueCoarse, blueFine)
                    : CreateFader8BitHandler(blueCoarse)
            };
        }
    }
}
