namespace RALBENOR.Data;

/// <summary>
/// Gives the identifier of this machine that licences are bound to.
/// </summary>
public interface IHardwareIdProvider
{
    string GetHardwareId();
}
