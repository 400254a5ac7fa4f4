/*
 * Groups fixtures under a numeric id and a short name. The constructor starts the fixture list
 * empty, so it is non-null until a caller assigns another list.
 */
namespace RALBENOR.Data.Fixtures
{
    public class FixtureCompanyNode
    {
        private int _id;
        private List<FixtureNode> _fixtures;
        private string _shortName = string.Empty;

        public FixtureCompanyNode()
        {
            Fixtures = new List<FixtureNode>();
        }

        public int Id
        {
            get => _id;
            set => _id = value;
        }

        public string ShortName
        {
            get => _shortName;
            set => _shortName = value;
        }

        public List<FixtureNode> Fixtures
        {
            get => _fixtures;
            // Assigning replaces the whole list, and the empty one made in the constructor is
            // dropped.
            set => _fixtures = value;
        }
    }
}
