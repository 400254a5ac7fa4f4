/*
 * Initialises, applies a list of display routings asynchronously with optional cancellation, and
 * exposes the active platform outputs keyed by Guid.
 */
using RALBENOR.Rendering.Outputs;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Rendering.Services;

public interface IDisplayController : IDisposable
{
    void Initialize();

    Task ApplyRoutingsAsync(
        IReadOnlyList<DisplayRouting> routings,
        CancellationToken ct = default);

    IReadOnlyDictionary<Guid, IPlatformDisplayOutput> ActiveOutputs { get; }
}
