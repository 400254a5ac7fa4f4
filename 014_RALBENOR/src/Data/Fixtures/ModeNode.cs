/*
 * Holds one mode's id and name, and its channel description as a single string; both strings start
 * empty rather than null.
 */
namespace RALBENOR.Data.Fixtures
{
    public class ModeNode
    {
        private int _id;
        private string _name = string.Empty;
        private string _channels = string.Empty;

        public int Id
        {
            get => _id;
            set => _id = value;
        }

        public string Name
        {
            get => _name;
            set => _name = value;
        }

        public string Channels
        {
            get => _channels;
            set => _channels = value;
        }
    }
}
