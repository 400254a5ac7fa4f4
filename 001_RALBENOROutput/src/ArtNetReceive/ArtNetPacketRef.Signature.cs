namespace RALBENOR.Output.ArtNetReceive
{
    public readonly ref partial struct ArtNetPacketRef
    {
        /// <summary>The 8-byte protocol id every Art-Net datagram starts with: "Art-Net" and a zero byte.</summary>
        private static readonly byte[] ArtDmxSignature = "Art-Net\0"u8.ToArray();
    }
}
