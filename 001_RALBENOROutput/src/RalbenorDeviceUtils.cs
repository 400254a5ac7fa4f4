/*
 * Builds and reads device messages. Create helpers add FlatBuffers request tables to a builder,
 * and CreatePacketForDevice wraps a finished table in a root MessageToDevice and a framed USB
 * packet. DeserializeMessage strips that frame from a reply before reading its root. Callers
 * create the payload first, then pass its offset and the same builder to CreatePacketForDevice.
 * The helpers with an out parameter create that builder themselves. Other helpers turn IPv4
 * addresses, MAC addresses and version bytes into text and back.
 */
using System;
using System.Linq;
using RALBENOR.Data;
using Google.FlatBuffers;

namespace RALBENOR.Output
{
    public static class RalbenorDeviceUtils
    {
        /// <summary>
        /// The first byte opens each frame and the second closes it.
        /// </summary>
        public static readonly Tuple<byte, byte> START_AND_END_FRAME_BYTES = new(126, 231);
        /// <summary>
        /// The first length byte sits at index 1 of a frame built by WrapFBMessageInUSBHeader,
        /// right after the start byte.
        /// </summary>
        public const int MessageLengthOffset = 1;

        private static readonly string BOOT_KEY = "RUN_BOOT_KEY";

        private static byte[] WrapFBMessageInUSBHeader(byte[] message)
        {
            // Frame layout is the start byte, the payload length as two little-endian bytes, the
            // payload, then the end byte, so the frame is 4 bytes longer than the payload. A
            // 300-byte payload gives length bytes 44 and 1 (44 + 1 × 256). Bits above 16 are
            // dropped.
            return new[] {START_AND_END_FRAME_BYTES.Item1, (byte) (message.Length & 0xFF), (byte) ((message.Length >> 8) & 0xFF)}
                .Concat(message)
                .Append(START_AND_END_FRAME_BYTES.Item2)
                .ToArray();
        }

        private static byte[] UnwrapFBMessageInUSBHeader(byte[] wrappedMessage, int messageHeaderSize, int messageFrameSize)
        {
            // With header size 3 and frame size 4, a 10-byte frame yields its 6 payload bytes at
            // indexes 3 to 8. A frame shorter than messageFrameSize gives a negative count, and
            // ArraySegment rejects that with an exception.
            var messageSpab = new ArraySegment<byte>(wrappedMessage, messageHeaderSize, wrappedMessage.Length - messageFrameSize);
            return messageSpab.ToArray();
        }

        public static string DecomposeIp(uint encodedIp)
        {
            // The highest byte becomes the first dotted number, matching the order EncodeIp
            // builds.
            return $"{(encodedIp >> 24 & 0xFF)}.{(encodedIp >> 16 & 0xFF)}.{(encodedIp >> 8 & 0xFF)}.{(encodedIp & 0xFF)}";
        }

        public static uint EncodeIp(string ip)
        {
            if ( ip == null )
                throw new ArgumentNullException(nameof(ip), "input argument must be an IPv4 address");

            // A count of 4 caps the result at four parts. With more than three dots, the last part
            // keeps the extra dots and uint.Parse rejects it.
            var octettedValues = ip.Split(".", 4);
            if ( octettedValues.Length != 4 )
                throw new ArgumentException("Was not passed an IPv4 address");

            var encodedIp = 0u;
            for ( var i = 0; i < 4; i++ )
            {
                // Part 3 - i is shifted by 8 × i, so the last part fills the lowest byte and the
                // first part the highest.
                encodedIp += uint.Parse(octettedValues[3 - i]) << (i * 8);
            }

            return encodedIp;
        }

        public static string StringifyMac(DeviceApi.MAC_ADDRESS candidate)
        {
            var macAdress = "";
            for ( var i = 0; i < 6; i++ )
            {
                // Each byte is written in lowercase hex without padding, so 0x0A appears as "a".
                macAdress += Convert.ToString(candidate.Mac(i), 16);
                if ( i != 5 )
                    macAdress += ":";
            }

            return macAdress;
        }

        public static string StringifyVersionNumber(byte Lsb, byte Msb)
        {
            // Lsb 3 and Msb 1 give "1.3".
            return $"{Msb}.{Lsb}";
        }

        public static Offset<DeviceApi.RunBootRequest> CreateBootRequest(FlatBufferBuilder frameBuilder)
        {
            // FlatBuffers forbids creating a string while a table is open, so the key string is
            // built before StartRunBootRequest.
            var CHARBUFF = frameBuilder.CreateString(BOOT_KEY);

            DeviceApi.RunBootRequest.StartRunBootRequest(frameBuilder);
            DeviceApi.RunBootRequest.AddKey(frameBuilder, CHARBUFF);

            return DeviceApi.RunBootRequest.EndRunBootRequest(frameBuilder);
        }

        public static Offset<DeviceApi.LoadFirmwareRequest> CreateLoadFirmwarePageRequest(byte[] pageData, ushort pageNumber, bool lastPass, FlatBufferBuilder builder)
        {
            // The nested LoadFirmware table is finished before the request table starts, for the
            // same FlatBuffers nesting rule.
            var loadFmDataVec = DeviceApi.LoadFirmware.CreateLoadFirmware(builder, pageNumber, lastPass, pageData);

            DeviceApi.LoadFirmwareRequest.StartLoadFirmwareRequest(builder);
            DeviceApi.LoadFirmwareRequest.AddLoadFirmware(builder, loadFmDataVec);
            return DeviceApi.LoadFirmwareRequest.EndLoadFirmwareRequest(builder);
        }

        public static Offset<DeviceApi.SendArtPoll> CreateArtPollRequest(FlatBufferBuilder builder)
        {
            DeviceApi.SendArtPoll.StartSendArtPoll(builder);
            return DeviceApi.SendArtPoll.EndSendArtPoll(builder);
        }

        public static byte[] CreatePacketForDevice(DeviceApi.RequestBody bodyType, int payloadOffset, FlatBufferBuilder frameBuilder)
        {
            DeviceApi.MessageToDevice.StartMessageToDevice(frameBuilder);
            DeviceApi.MessageToDevice.AddPayloadType(frameBuilder, bodyType);
            DeviceApi.MessageToDevice.AddPayload(frameBuilder, payloadOffset);
            var fb = DeviceApi.MessageToDevice.EndMessageToDevice(frameBuilder);
            // payloadOffset must come from this same builder. Finish marks the message as the
            // buffer's root, and SizedByteArray copies only the bytes that were written.
            frameBuilder.Finish(fb.Value);
            return WrapFBMessageInUSBHeader(frameBuilder.SizedByteArray());
        }

        public static DeviceApi.MessageFromDevice DeserializeMessage(byte[] bytes, int messageHeaderSize, int messageFrameSize)
        {
            var innerMessage = UnwrapFBMessageInUSBHeader(bytes, messageHeaderSize, messageFrameSize);
            var bb = new ByteBuffer(innerMessage);
            return DeviceApi.MessageFromDevice.GetRootAsMessageFromDevice(bb);
        }

        public static DeviceApi.MessageFromDevice DeserializeMessage(byte[] bytes)
        {
            // 3 and 4 match the header and frame sizes of WrapFBMessageInUSBHeader.
            return DeserializeMessage(bytes, 3, 4);
        }

        /// <summary>
        /// Asks for hardware version info.
        /// </summary>
        public static Offset<DeviceApi.QueryHwVersion> CreateQueryHwVersion(FlatBufferBuilder frameBuilder)
        {
            DeviceApi.QueryHwVersion.StartQueryHwVersion(frameBuilder);
            return DeviceApi.QueryHwVersion.EndQueryHwVersion(frameBuilder);
        }

        public static Offset<DeviceApi.QueryInfo> CreateQueryHwInfo(out FlatBufferBuilder frameBuilder)
        {
            // The builder starts with 256 bytes and grows as needed. The caller passes it on to
            // CreatePacketForDevice.
            frameBuilder = new FlatBufferBuilder(1 << 8);
            DeviceApi.QueryInfo.StartQueryInfo(frameBuilder);
            return DeviceApi.QueryInfo.EndQueryInfo(frameBuilder);
        }

        public static Offset<DeviceApi.FactoryReset> CreateFactoryReset(out FlatBufferBuilder frameBuffer)
        {
            frameBuffer = new FlatBufferBuilder(1 << 8);
            DeviceApi.FactoryReset.StartFactoryReset(frameBuffer);
            return DeviceApi.FactoryReset.EndFactoryReset(frameBuffer);
        }

        public static Offset<DeviceApi.GetConfig> CreateGetConfigRequest(out FlatBufferBuilder builder)
        {
            builder = new FlatBufferBuilder(1 << 8);
            DeviceApi.GetConfig.StartGetConfig(builder);
            return DeviceApi.GetConfig.EndGetConfig(builder);
        }

    }
}
