/*
 * Holds one optional channel name, stored and returned as given.
 */
namespace RALBENOR.Data.Fixtures
{
    public class ChannelNode
    {
        private string? _name;

        public string? Name
        {
            get => _name;
            set => _name = value;
        }
    }
}
