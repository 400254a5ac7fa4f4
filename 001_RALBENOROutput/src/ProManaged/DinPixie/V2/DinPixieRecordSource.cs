using RALBENOR.Data.Models.Devices;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Where recording data comes from: a network device, or RALBENOR itself when Network is null.
/// </summary>
public sealed record DinPixieRecordSource(ArtNetDeviceDescription? Network)
{
    private static readonly DinPixieRecordSource ralbenor = new((ArtNetDeviceDescription?)null);
    public static DinPixieRecordSource Ralbenor => ralbenor;
    public bool IsRalbenor => Network is null;
}
