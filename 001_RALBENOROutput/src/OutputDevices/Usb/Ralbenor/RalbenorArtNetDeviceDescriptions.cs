using System.Collections.Immutable;

namespace RALBENOR.Output.OutputDevices.Usb.Ralbenor;

/// <summary>
/// The Art-Net node list a RalbenorHw gateway reports: one count byte, then that many
/// <see cref="RalbenorArtNetDeviceDescription"/> records, each as long as its FromBytes reads.
/// </summary>
public sealed class RalbenorArtNetDeviceDescriptions
{
    public RalbenorArtNetDeviceDescriptions(byte[] message)
    {
        var builder = ImmutableArray.CreateBuilder<RalbenorArtNetDeviceDescription>();
        var count = message.Length > 0 ? message[0] : 0;
        var position = 1;
        for (var n = 0; n < count; n++)
        {
            if (position >= message.Length)
                throw new InvalidOperationException("Unexpected end of Art-Net device descriptions data.");

            var description = new RalbenorArtNetDeviceDescription();
            position += (int)description.FromBytes(message[position..]);
            builder.Add(description);
        }

        Descriptions = builder.ToImmutable();
    }

    public ImmutableArray<RalbenorArtNetDeviceDescription> Descriptions { get; }
}
