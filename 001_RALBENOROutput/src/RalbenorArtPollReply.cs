/*
 * Holds an IP address string and a name, both set by the constructor and read-only from outside.
 */
using RALBENOR.Output.ProManaged;

namespace RALBENOR.Output
{
    public class RalbenorArtPollReply
    {
        public string ipAddress { get; private set; }
        public string name { get; private set; }
        public RalbenorArtPollReply(string ipAddress, string name)
        {
            this.ipAddress = ipAddress;
            this.name = name;
        }
    }
}
