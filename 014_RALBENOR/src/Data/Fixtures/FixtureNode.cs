/*
 * Describes one fixture model by manufacturer id, numeric id, Guid and model name, with its modes
 * held in a list that the constructor creates empty.
 */
namespace RALBENOR.Data.Fixtures
{
    public class FixtureNode
    {
        private int _manufacturerId;
        private int _fixtureId;
        /// <summary>
        /// FixtureGuidId stays Guid.Empty until set, independent of the int FixtureId.
        /// </summary>
        private Guid _fixtureGuidId;
        private List<ModeNode> _modes;
        private string _model = string.Empty;

        public FixtureNode()
        {
            Modes = new List<ModeNode>();
        }

        public int ManufacturerId
        {
            get => _manufacturerId;
            set => _manufacturerId = value;
        }

        public int FixtureId
        {
            get => _fixtureId;
            set => _fixtureId = value;
        }

        public Guid FixtureGuidId
        {
            get => _fixtureGuidId;
            set => _fixtureGuidId = value;
        }

        public string Model
        {
            get => _model;
            set => _model = value;
        }

        public List<ModeNode> Modes
        {
            get => _modes;
            // Assigning replaces the whole list, so the empty one from the constructor is lost and
            // the caller's list is used directly.
            set => _modes = value;
        }
    }
}
