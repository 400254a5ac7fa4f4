namespace RALBENOR.Utils.Interfaces;

/// <summary>Repairs or restores the fixture library database after it failed to load.</summary>
public interface IFixtureDatabaseRecoveryService
{
    /// <summary>Called when the library file at <paramref name="databaseFullname"/> failed to load; true when it was restored and may be loaded again.</summary>
    Task<bool> OnLibraryFaultedAsync(string databaseFullname, Exception exception);
}
