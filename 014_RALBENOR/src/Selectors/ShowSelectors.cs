/*
 * Finds a canvas, fader or program in a ShowState by id, each with a linear scan that returns the
 * first matching entry, or null when nothing matches.
 */
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Selectors
{
    public static class ShowSelectors
    {
        public static CanvasState? GetCanvasById(ShowState state, Guid canvasId)
        {
            // A null state throws ArgumentNullException, while any id, Guid.Empty included, is
            // just compared.
            ArgumentNullException.ThrowIfNull(state);

            foreach (var canvas in state.ActiveCanvases)
            {
                if (canvas.Id == canvasId)
                    return canvas;
            }

            return null;
        }

        public static FaderState? GetFaderById(ShowState state, Guid faderId)
        {
            ArgumentNullException.ThrowIfNull(state);

            foreach (var fader in state.ActiveFaders)
            {
                if (fader.Id == faderId)
                    return fader;
            }

            return null;
        }

        public static ProgramState? GetProgramById(ShowState state, Guid programId)
        {
            ArgumentNullException.ThrowIfNull(state);

            // Programs sit inside banks, so both levels are scanned, and if an id repeated, the
            // earliest bank in order would win.
            foreach (var bank in state.Banks)
            {
                foreach (var program in bank.Programs)
                {
                    if (program.Id == programId)
                        return program;
                }
            }

            return null;
        }
    }
}
