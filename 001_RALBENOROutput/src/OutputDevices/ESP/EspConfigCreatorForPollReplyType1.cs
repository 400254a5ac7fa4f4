/*
 * Decodes a type-1 ESP poll reply, caches it under its endpoint and builds an ESP output config
 * from it. Unlike the type-0 creator, this one takes the config address from the IPv4 field inside
 * the reply, not from the endpoint, so the endpoint serves only as the cache key.
 */
using DORMEREL.Devices;
using DORMEREL.Devices.Serialization;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices.ESP
{
    public sealed class EspConfigCreatorForPollReplyType1 : EspConfigCreator, IEspConfigCreator
    {

        public EspConfigCreatorForPollReplyType1(DORMEREL.Devices.Serialization.IDataSerializer dataSerializer, IOutputFabric outputFabric) : base(dataSerializer, outputFabric)
        {
        }

        public override OutputConfig Create(DORMEREL.Devices.IDeviceEndpointDescription endpoint, byte[] espPollReply, IEspReplyCache cache)
        {
            Guard.IsNotNull(endpoint, "endpoint");
            Guard.IsNotNull(cache, "cache");

            var pollReplyResponse = DataSerializer.ToStruct<EspConstants.EspPollReplyType1>(espPollReply);


            // The decoded reply is stored before the config is built, so the cache entry replaces
            // any earlier one for this endpoint even if the config step fails.
            cache.AddOrReplace(endpoint, pollReplyResponse);


            return CreateOutputConfig(pollReplyResponse);
        }

        private OutputConfig CreateOutputConfig(EspConstants.EspPollReplyType1 reply)
        {
            var endpointAddress = DeviceUtils.ConvertIPv4ToString(reply.Ip);
            var macAddress = DeviceUtils.ConvertMacAddressToString(reply.Mac);
            var name = DataSerializer.ToString(reply.Name);

            // Fields not set below keep what GetConfigBase returned for DeviceType.Esp; both Name
            // and DeviceName get the decoded reply name.
            var config = OutputFabric.GetConfigBase(DeviceType.Esp);
            config.Address = endpointAddress;
            config.MacAddress = macAddress;
            config.Name = name;
            config.DeviceName = name;

            return config;
        }
    }
}
