namespace RALBENOR.Utils.Interfaces;

/// <summary>A long-lived service that is ready once it has been initialized.</summary>
public interface IService
{
    bool IsInitialized { get; }
}
