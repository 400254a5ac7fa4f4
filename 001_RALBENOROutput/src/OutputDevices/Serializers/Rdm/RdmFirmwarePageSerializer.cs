/*
 * Builds an RDM packet that carries one firmware page. The constructor wraps the page number and
 * data in a FirmwarePage struct. Create serializes that struct with a struct serializer from the
 * output fabric, then passes the bytes as parameter data to an RDM serializer, also taken from the
 * fabric. Nothing is serialized until Create is called, and each call repeats both steps.
 */
using static DORMEREL.Devices.Data.RdmData;

namespace RALBENOR.Output.OutputDevices.Serializers.Rdm
{
    public sealed class RdmFirmwarePageSerializer : IMessageSerializer
    {
        private readonly byte[] destinationUid;
        private readonly byte[] sourceUid;
        private readonly byte transactionNumber;
        private readonly byte portId;
        private readonly IOutputFabric outputFabric;
        private readonly FirmwarePage firmwarePage;

        public RdmFirmwarePageSerializer(IOutputFabric outputFabric, byte[] destinationUid, byte[] sourceUid, byte transactionNumber, byte portId, ushort pageNumber, byte[] pageData)
        {
            this.destinationUid = destinationUid;
            this.sourceUid = sourceUid;
            this.transactionNumber = transactionNumber;
            this.portId = portId;
            firmwarePage = new FirmwarePage { PageNumber = pageNumber, PageData = pageData };
            this.outputFabric = outputFabric;
        }


        private byte[] DestinationUid => destinationUid;

        private byte[] SourceUid => sourceUid;

        private byte TransactionNumber => transactionNumber;

        private byte PortId => portId;

        private IOutputFabric OutputFabric => outputFabric;

        private FirmwarePage FirmwarePage => firmwarePage;


        public byte[] Create()
        {
            var firmwarePageSerializer = OutputFabric.CreateStructSerializer(FirmwarePage);

            // The two literal bytes passed after the port id are the same for every page; only the
            // UIDs, the transaction number, the port and the page contents vary between packets.
            var firmwarePacketSerializer =
                OutputFabric.CreateRdmSerializer(
                    DestinationUid,
                    SourceUid,
                    TransactionNumber,
                    PortId,
                    0x4c,
                    0x80,
                    firmwarePageSerializer.Create());

            return firmwarePacketSerializer.Create();
        }

    }
}
