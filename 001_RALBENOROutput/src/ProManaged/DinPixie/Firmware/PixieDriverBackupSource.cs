
/*
 * Supplies the raw config and show bytes for a V1 backup, taken from a pixie driver. The config is
 * returned exactly as the driver gives it. The show is read in two passes: first a header-sized
 * read that must deserialize cleanly, then a full read.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// The backup-artifact source backed by a standalone <see cref="IPixieDriver"/>.
/// </summary>
public sealed class PixieDriverBackupSource : IDinPixieV1BackupSource
{
    private readonly IPixieDriver _driver;

    public PixieDriverBackupSource(IPixieDriver driver)
    {
        _driver = driver ?? throw new ArgumentNullException(nameof(driver));
    }

    public Task<byte[]> ReadConfigRawAsync(CancellationToken ct) => _driver.GetParametersRawAsync(ct);

    public async Task<byte[]> ReadShowRawAsync(CancellationToken ct)
    {
        // The cast throws InvalidCastException if the driver does not also implement
        // IStandaloneShowDevice.
        var standalone = (IStandaloneShowDevice)_driver;

        var header = await standalone.ShowReadAsync(
            static (_, _) => Task.CompletedTask, standalone.ShowHeaderSize, ct).ConfigureAwait(false);
        // Any non-default header status returns null, hidden behind null!, so callers must handle
        // a null array.
        if (_driver.EshowSerializer.TryDeserializeHeader(header).Status != default)
            return null!;

        return await standalone.ShowReadAsync(
            static (_, _) => Task.CompletedTask, ct).ConfigureAwait(false);
    }
}
