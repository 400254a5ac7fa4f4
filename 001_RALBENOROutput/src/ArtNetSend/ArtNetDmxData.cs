namespace RALBENOR.Output.ArtNetSend;

/// <summary>Values of the ArtDmx exchange.</summary>
public static class ArtNetDmxData
{
    /// <summary>The Art-Net UDP port (0x1936).</summary>
    public const ushort DefaultPort = 6454;
}
