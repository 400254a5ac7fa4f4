namespace RALBENOR.Services
{
    internal static class FaderChannelNames
    {
        /// <summary>
        /// A fader's mapped name, and the name of the fixture whose presenter carries it
        /// (empty when no live presenter does) — what status messages use to say which
        /// channel they mean.
        /// </summary>
        public static (string ChannelName, string FixtureName) Resolve(RALBENOR.Services.IFixturePresenterCache presenterCache, RALBENOR.Data.Models.FaderState fader)
        {
            // Without a cache, every fader falls back to its DMX address and an empty fixture
            // name.
            if (presenterCache != null)
            {
                foreach (RALBENOR.ViewModels.Show.FixturePresenter presenter in presenterCache.Presenters.Values)
                {
                    foreach (RALBENOR.ViewModels.Show.IFaderViewModel faderViewModel in presenter.Faders)
                    {
                        // Matching is by fader id; the first presenter holding that id wins and
                        // the search stops there.
                        if (faderViewModel.Id != fader.Id)
                        {
                            continue;
                        }

                        // An empty mapping name counts as unmapped, so the channel is named by its
                        // DMX address, as when no presenter owns it.
                        string channelName = !string.IsNullOrEmpty(faderViewModel.MappingName)
                            ? faderViewModel.MappingName
                            : $"DMX {fader.DmxAddress}";

                        return (channelName, presenter.FixtureName);
                    }
                }
            }

            // No live presenter owns the fader, so it is named by its raw DMX address.
            return ($"DMX {fader.DmxAddress}", string.Empty);
        }

        /// <summary>
        /// Collapses <see cref="Resolve"/>'s pair into the single line a user reads — fixture first,
        /// then the channel name.
        /// </summary>
        public static string Describe(RALBENOR.Services.IFixturePresenterCache presenterCache, RALBENOR.Data.Models.FaderState fader)
        {
            (string channelName, string fixtureName) = FaderChannelNames.Resolve(presenterCache, fader);
            // With no fixture name the result is only the channel name, so no leading space
            // appears.
            return string.IsNullOrEmpty(fixtureName) ? channelName : fixtureName + " " + channelName;
        }
    }
}
