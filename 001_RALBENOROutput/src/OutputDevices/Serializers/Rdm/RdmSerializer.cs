using System;
using DORMEREL.Devices.Data;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Output.OutputDevices.Serializers.Rdm
{
    //this is an rdm packet. should be a parameter serialized inside
    public sealed class RdmSerializer : IMessageSerializer
    {

        private readonly byte[] parameterData;
        private readonly ushort parameterId;
        private readonly byte commandClass;
        private readonly byte outputPort;
        private readonly byte transactionNumber;
        private readonly byte[] destinationUid;
        private readonly byte[] sourceUid;

        /// <summary>
        /// Sends to the broadcast UID from the default source UID with fixed transaction, port and
        /// command class values.
        /// </summary>
        public RdmSerializer(ushort parameterId, byte[] parameterData) : this(RdmConstants.BroadcastUid, RdmConstants.DefaultSourceUid, 0x4b, 0x01, 0x48, parameterId, parameterData)
        {
        }


        public RdmSerializer(byte[] destinationUid, byte[] sourceUid, byte transactionNumber, byte portId, byte commandClass, ushort parameterId, byte[] parameterData)
        {
            // Both UIDs must be exactly 6 bytes, because SetPropertyUid copies exactly that many.
            Guard.HasSizeEqualTo(destinationUid, RdmConstants.UID_SIZE);
            this.destinationUid = destinationUid;

            Guard.HasSizeEqualTo(sourceUid, RdmConstants.UID_SIZE);
            this.sourceUid = sourceUid;
            
            this.transactionNumber = transactionNumber;
            outputPort = portId;
            this.commandClass = commandClass;
            this.parameterId = parameterId;
            Guard.IsNotNull(parameterData, "parameterData");
            this.parameterData = parameterData;
        }

        private byte CommandClass => commandClass;

        private byte PortId => outputPort;

        private byte TransactionNumber => transactionNumber;

        private byte[] DestinationUid => destinationUid;

        private byte[] SourceUid => sourceUid;


        public byte[] Create()
        {
            // The header takes 24 bytes before the data (the E1.20 slots of RdmConstants), and 4
            // more bytes after it are reserved, with the checksum in the first two.
            var parameterDataLength = RdmConstants.PARAMETER_DATA_SLOT + parameterData.Length;

            var packet = new byte[parameterDataLength + 4];

            packet[0] = RdmConstants.SC_RDM_1; //rdm message start code

            packet[1] = 0x01; //src port id

            // Convert.ToByte throws OverflowException once 24 plus the data length is over 255, so
            // the data is limited to 231 bytes.
            packet[RdmConstants.MESSAGE_LENGTH_SLOT] = Convert.ToByte(parameterDataLength); //msg length

            packet[RdmConstants.SUB_DEVICE_MSB_SLOT] = 0x00; //not supp

            packet[13] = 0x00; //dst port id (arbitrary choose 0x00)

            // The write positions below all lie in the header, so they fit a packet of any data
            // length.
            packet[RdmConstants.COMMAND_CLASS_SLOT] = CommandClass;

            var paramIdUpper = Convert.ToByte(parameterId >> 8);
            packet[RdmConstants.PARAMETER_ID_MSB_SLOT] = paramIdUpper;

            var paramIdLower = Convert.ToByte(parameterId & 0xFF);
            packet[RdmConstants.PARAMETER_ID_LSB_SLOT] = paramIdLower;

            packet[RdmConstants.PARAMETER_DATA_LENGTH_SLOT] = Convert.ToByte(parameterData.Length);

            // The UIDs, transaction number and port id are written after the data copy, so they
            // overwrite any overlapping data bytes.
            Buffer.BlockCopy(parameterData, 0, packet, RdmConstants.PARAMETER_DATA_SLOT, parameterData.Length);

            SetDestinationUid(packet);

            SetSourceUid(packet);

            packet[RdmConstants.TRANSACTION_NUMBER_SLOT] = TransactionNumber;

            packet[RdmConstants.PORT_ID_SLOT] = PortId;

            packet[RdmConstants.MESSAGE_COUNT_SLOT] = 0x00; //message count


            // The checksum must come last because it sums bytes already written to the packet.
            CalcChecksum(packet, parameterDataLength);

            return packet;
        }

        private void SetSourceUid(byte[] data)
        {
            Guard.IsNotNull(data, nameof(data));

            const int srcUidOffset = RdmConstants.SOURCE_UID_SLOT;

            SetPropertyUid(srcUidOffset, data, SourceUid);
        }

        private void SetDestinationUid(byte[] data)
        {
            Guard.IsNotNull(data, nameof(data));

            const int destUidOffset = RdmConstants.DESTINATION_UID_SLOT;

            SetPropertyUid(destUidOffset, data, DestinationUid);
        }

        /// <summary>
        /// Copies a 6-byte UID to the given offset after checking that the whole range fits in the
        /// buffer.
        /// </summary>
        private static void SetPropertyUid(int offset, byte[] dataToUpdate, byte[] uidToSet)
        {
            Guard.IsNotNull(dataToUpdate, nameof(dataToUpdate));
            Guard.HasSizeEqualTo(uidToSet, RdmConstants.UID_SIZE);

            var lastIndexToWrite = offset + RdmConstants.UID_SIZE;

            Guard.IsGreaterThanOrEqualTo(dataToUpdate.Length, lastIndexToWrite, nameof(lastIndexToWrite));

            for (int index = 0; index < RdmConstants.UID_SIZE; ++index)
            {
                var updateIndex = offset + index;
                dataToUpdate[updateIndex] = uidToSet[index];
            }
        }

        /// <summary>
        /// Sums the first data[2] bytes into a 16-bit value that wraps on overflow, and stores it
        /// high byte first at the given index.
        /// </summary>
        private static void CalcChecksum(byte[] data, int parameterLength)
        {
            Guard.IsNotNull(data, nameof(data));

            const int checksumLength = 4;
            var checksumIndex = parameterLength;
            var expectedLength = checksumIndex + checksumLength;

            // The buffer must be exactly the parameter length plus 4, so the checksum cannot land
            // outside it.
            Guard.IsEqualTo(data.Length, expectedLength, nameof(data.Length));

            ushort checksum = 0;
            // The count is taken from the length byte already written at offset 2, which must be
            // set before this call.
            var calculationLength = data[RdmConstants.MESSAGE_LENGTH_SLOT];
            for (int index = 0; index < calculationLength; index++)
            {
                checksum += data[index];
            }

            byte check1 = (byte)(checksum >> 8);
            byte check2 = (byte)(checksum & 0xFF);

            data[checksumIndex + 1] = check2;
            data[checksumIndex] = check1;
        }
    }


    /// <summary>
    /// A set command with no data and sub-device 0 for the given port.
    /// </summary>
    public sealed class UnMuteParameter : IRdmParameter
    {
        private readonly byte portId;

        public UnMuteParameter(byte portId)
        {
            this.portId = portId;
        }

        public byte PortId => portId;

        public byte MessageCount => 0;

        public ushort SubDevice => 0;

        public byte CommandClass => 0x29; //set command

        public ushort ParameterId => 0x0005;

        public byte[] ParameterData => Array.Empty<byte>(); //no data
    }
}
