namespace DORMEREL.Devices.Data.Rdm;

/// <summary>E1.20 parameter ids the RDM handlers select by (values of <see cref="RdmConstants"/>).</summary>
public enum RdmParameterId : ushort
{
    DiscMute = RdmConstants.DISC_MUTE,
    DiscUnMute = RdmConstants.DISC_UN_MUTE,
}
