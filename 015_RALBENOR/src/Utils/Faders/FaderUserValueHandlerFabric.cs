/*
 * Groups faders into value handlers: a coarse fader and the fine fader it names through
 * PairedChannelId (or the reverse) become one 16-bit handler, and every other fader gets its own
 * 8-bit handler. Create first indexes the faders by attribute id so that a partner can be found
 * from a paired id. It then walks them in input order and records each fader it has placed, so a
 * fader never lands in two handlers. LeaveFaderHandlersOnlyForSelectedFaders later trims such a
 * handler list in place to the handlers that touch a selection.
 */
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Faders
{
    public class FaderUserValueHandlerFabric : IFaderUserValueHandlerFabric
    {
        public FaderUserValueHandlerFabric()
        {
        }

        /// <summary>
        /// Virtual so that a subclass can replace the grouping. A null input gives an empty list
        /// rather than an exception.
        /// </summary>
        public virtual IEnumerable<IFaderUserValueHandler> Create(IEnumerable<IFaderViewModel> faders)
        {
            var result = new List<IFaderUserValueHandler>();
            if (faders == null)
            {
                return result;
            }

            // Materialised once because the sequence is walked twice, first for the index and then
            // for the grouping.
            var fadersList = faders.ToList();
            // Faders without an attribute id can't be found as a partner. When ids repeat, the
            // later fader overwrites the earlier one in this index.
            var fadersByAttrib = new Dictionary<int, IFaderViewModel>();
            foreach (var fader in fadersList)
            {
                int? attribId = fader.Settings?.Metadata?.AttribId;
                if (attribId.HasValue)
                {
                    fadersByAttrib[attribId.Value] = fader;
                }
            }

            // Holds every fader already placed in a handler. Both halves of a pair go in when the
            // pair is built, so the loop skips the second half when it reaches it.
            var processedFaders = new HashSet<IFaderViewModel>();
            foreach (var fader in fadersList)
            {
                if (processedFaders.Contains(fader))
                {
                    continue;
                }

                var metadata = fader.Settings?.Metadata;
                // A fader without settings counts as a plain Level channel.
                var channelType = fader.Settings?.ChannelType ?? ChannelType.Level;

                // Coarse if the metadata says so, or if the fader names a partner and is fine by
                // neither its metadata nor its channel type.
                bool is16BitCoarse = metadata?.Is16BitCoarse == true ||
                                     (metadata != null &&
                                      metadata.PairedChannelId.HasValue &&
                                      !metadata.Is16BitFine &&
                                      !channelType.IsFineVariant());

                // Fine may hold through the channel type alone, but with no metadata there is no
                // partner id, so such a fader ends up with an 8-bit handler.
                bool is16BitFine = metadata?.Is16BitFine == true ||
                                   channelType.IsFineVariant();

                if (is16BitCoarse && metadata != null && metadata.PairedChannelId.HasValue)
                {
                    // The pair is built only when the partner is fine and not yet in a handler.
                    // Otherwise the fader falls through and gets an 8-bit handler.
                    if (fadersByAttrib.TryGetValue(
                            metadata.PairedChannelId.Value,
                            out var pairedFader) &&
                        pairedFader != null &&
                        !processedFaders.Contains(pairedFader))
                    {
                        var pairedChannelType = pairedFader.Settings?.ChannelType ?? ChannelType.Level;
                        bool pairedIsFine = pairedFader.Settings?.Metadata?.Is16BitFine == true ||
                                            pairedChannelType.IsFineVariant();

                        if (pairedIsFine)
                        {
                            var handler16 = CreateFader16BitHandler(fader, pairedFader);
                            result.Add(handler16);

                            processedFaders.Add(fader);
                            processedFaders.Add(pairedFader);

                            continue;
                        }
                    }
                }

                // Mirror of the coarse branch, so a pair is found whichever half comes first, and
                // the partner still goes in as the most significant part. Example: fine B (id 2,
                // paired 1) listed before coarse A (id 1, paired 2) still yields one handler with
                // A high and B low, and A is then skipped.
                if (is16BitFine && metadata != null && metadata.PairedChannelId.HasValue)
                {
                    if (fadersByAttrib.TryGetValue(
                            metadata.PairedChannelId.Value,
                            out var pairedFader) &&
                        pairedFader != null &&
                        !processedFaders.Contains(pairedFader))
                    {
                        var pairedChannelType = pairedFader.Settings?.ChannelType ?? ChannelType.Level;
                        bool pairedIsCoarse = pairedFader.Settings?.Metadata?.Is16BitCoarse == true ||
                                              (!pairedChannelType.IsFineVariant() &&
                                               pairedFader.Settings?.Metadata?.PairedChannelId.HasValue == true);

                        if (pairedIsCoarse)
                        {
                            var handler16 = CreateFader16BitHandler(pairedFader, fader);
                            result.Add(handler16);

                            processedFaders.Add(fader);
                            processedFaders.Add(pairedFader);

                            continue;
                        }
                    }
                }

                // Reached by unpaired faders, and by faders whose partner is missing, already
                // used, or fails the partner check above.
                var handler = CreateFader8BitHandler(fader);
                result.Add(handler);
                processedFaders.Add(fader);
            }

            return result;
        }

        public IFaderUserValueHandler CreateFader8BitHandler(IFaderViewModel fader)
        {
            return new Fader8BitHandler(fader);
        }

        public IFaderUserValueHandler CreateFader16BitHandler(
            IFaderViewModel mostSignificantPart,
            IFaderViewModel leastSignificantPart)
        {
            return new Fader16BitHandler(
                mostSignificantPart,
                leastSignificantPart);
        }

        /// <summary>
        /// Mutates the given list. A handler stays if at least one of its faders is in the
        /// selection, so a 16-bit pair survives when only one half is selected. A handler with no
        /// faders is removed.
        /// </summary>
        public void LeaveFaderHandlersOnlyForSelectedFaders(
            List<IFaderUserValueHandler> faderHandlers,
            IEnumerable<IFaderViewModel> selectedFaders)
        {
            // Copied to a list so that each Contains check doesn't re-enumerate the sequence. A
            // null selection throws here.
            var selectedFadersList = selectedFaders.ToList();
            var handlersToRemove = new List<IFaderUserValueHandler>();

            foreach (var handler in faderHandlers)
            {
                bool isHandlerSelected = false;

                foreach (var fader in handler.Faders)
                {
                    isHandlerSelected = selectedFadersList.Contains(fader);
                    if (isHandlerSelected == true)
                    {
                        break;
                    }
                }

                if (isHandlerSelected == false)
                {
                    handlersToRemove.Add(handler);
                }
            }

            // Removal runs after the scan because changing a List while a foreach walks it throws
            // InvalidOperationException.
            foreach (var handlerToRemove in handlersToRemove)
            {
                faderHandlers.Remove(handlerToRemove);
            }
        }
    }
}
