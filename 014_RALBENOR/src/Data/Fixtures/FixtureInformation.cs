/*
 * Wraps a fixture group with its name and the mapping names of its faders, both read once at
 * construction, plus a caller-supplied grid-item flag that defaults to false.
 */
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Data.Fixtures
{
    public class FixtureInformation
    {
        private readonly bool _isGridItem;
        private readonly string _name;
        private readonly List<string> _channels;
        private readonly Models.FixtureGroup _fixture;

        public FixtureInformation(Models.FixtureGroup fixture, bool isGridItem = false)
        {
            _name = fixture.FixtureName;
            // A snapshot in fader order: later changes to the group's Faders do not reach this
            // list.
            _channels = fixture.Faders.Select(x => x.MappingName).ToList();
            _fixture = fixture;
            _isGridItem = isGridItem;
        }

        public bool IsGridItem => _isGridItem;

        public string Name => _name;

        public List<string> Channels => _channels;

        public Models.FixtureGroup Fixture => _fixture;
    }
}
