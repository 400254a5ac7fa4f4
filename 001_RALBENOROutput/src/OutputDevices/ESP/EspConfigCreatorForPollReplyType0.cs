/*
 * Decodes a type-0 ESP poll reply into its struct, stores it in the reply cache under its
 * endpoint, and builds an ESP output config from it. The config address comes from the endpoint
 * the reply was received from, while the MAC address and name come from the reply itself.
 */
using DORMEREL.Devices;
using DORMEREL.Devices.Serialization;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices.ESP
{
    public sealed class EspConfigCreatorForPollReplyType0 : EspConfigCreator, IEspConfigCreator
    {
        public EspConfigCreatorForPollReplyType0(DORMEREL.Devices.Serialization.IDataSerializer dataSerializer, IOutputFabric outputFabric) : base(dataSerializer, outputFabric)
        {
        }

        public override OutputConfig Create(DORMEREL.Devices.IDeviceEndpointDescription endpoint, byte[] espPollReply, IEspReplyCache cache)
        {
            Guard.IsNotNull(endpoint, "endpoint");
            Guard.IsNotNull(cache, "cache");

            var pollReplyResponse = DataSerializer.ToStruct<EspConstants.EspPollReplyType0>(espPollReply);


            // The cache is updated before the config is built, replacing any earlier entry for the
            // same endpoint, so the reply stays cached even if building the config throws.
            cache.AddOrReplace(endpoint, pollReplyResponse);


            return CreateOutputConfig(endpoint, pollReplyResponse);
        }

        private OutputConfig CreateOutputConfig(DORMEREL.Devices.IDeviceEndpointDescription? endpoint, EspConstants.EspPollReplyType0 reply)
        {
            var endpointAddress = endpoint?.Endpoint;
            var macAddress = DeviceUtils.ConvertMacAddressToString(reply.Mac);
            var name = DataSerializer.ToString(reply.Name);

            // Fields not set below keep the values GetConfigBase returned for DeviceType.Esp; Name
            // and DeviceName both receive the decoded reply name.
            var config = OutputFabric.GetConfigBase(DeviceType.Esp);
            config.Address = endpointAddress;
            config.MacAddress = macAddress;
            config.Name = name;
            config.DeviceName = name;



            return config;
        }
    }
}
