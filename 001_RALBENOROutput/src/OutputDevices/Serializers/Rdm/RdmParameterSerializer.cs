/*
 * Lays out an IRdmParameter as a buffer of 39 fixed bytes followed by the parameter data; any byte
 * that is not written stays zero.
 */
using System;
using System.Text;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Output.OutputDevices.Serializers.Rdm
{
    public sealed class RdmParameterSerializer : IMessageSerializer
    {
        private readonly IRdmParameter rdmParameter;

        public RdmParameterSerializer(IRdmParameter parameter)
        {
            Guard.IsNotNull(parameter, "parameter");
            rdmParameter = parameter;
        }

        private IRdmParameter RdmParameter => rdmParameter;

        public byte[] Create()
        {
            // Example: two bytes of parameter data give a 41-byte buffer, with the data at indexes
            // 39 and 40 and the value 2 at index 34.
            var createdPayload = new byte[39 + RdmParameter.ParameterData.Length];

            createdPayload[0] = RdmParameter.PortId;
            createdPayload[1] = RdmParameter.MessageCount;

            var subDevice = BitConverter.GetBytes(RdmParameter.SubDevice);
            createdPayload[4] = subDevice[0];
            createdPayload[5] = subDevice[1];

            createdPayload[15] = RdmParameter.CommandClass;

            // BitConverter uses the machine's byte order, so on little-endian hardware ParameterId
            // 0x0005 puts 0x00 at index 11 and 0x05 at index 33.
            var parameterId = BitConverter.GetBytes(RdmParameter.ParameterId);
            createdPayload[11] = parameterId[1];
            createdPayload[33] = parameterId[0];

            createdPayload[34] = (byte)RdmParameter.ParameterData.Length;

            Array.Copy(RdmParameter.ParameterData, 0, createdPayload, 39, RdmParameter.ParameterData.Length);

            return createdPayload;
        }
    }
}
