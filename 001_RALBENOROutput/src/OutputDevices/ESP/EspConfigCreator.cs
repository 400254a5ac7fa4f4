/*
 * Abstract base for building an output configuration from a raw ESP poll reply. It holds a data
 * serializer and an output fabric, both checked non-null in the constructor, and subclasses use
 * them through protected properties to decode the reply bytes and get a base config to fill in.
 */
using DORMEREL.Devices;
using DORMEREL.Devices.Serialization;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Output.OutputDevices.ESP
{
    public abstract class EspConfigCreator
    {
        private readonly IDataSerializer dataSerializer;
        private readonly IOutputFabric outputFabric;

        public EspConfigCreator(DORMEREL.Devices.Serialization.IDataSerializer dataSerializer, IOutputFabric outputFabric)
        {
            Guard.IsNotNull(dataSerializer, "dataSerializer");
            Guard.IsNotNull(outputFabric, "outputFabric");

            this.dataSerializer = dataSerializer;
            this.outputFabric = outputFabric;
        }

        protected IDataSerializer DataSerializer => dataSerializer;

        protected IOutputFabric OutputFabric => outputFabric;

        public abstract RALBENOR.Data.OutputConfig Create(DORMEREL.Devices.IDeviceEndpointDescription endpoint, byte[] espPollReply, IEspReplyCache cache);
    }
}
