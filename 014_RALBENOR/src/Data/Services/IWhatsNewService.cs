/*
 * Finds the release notes to show, returning null when there are none, and the lookup can be
 * cancelled.
 */
using RALBENOR.Data.Models;

namespace RALBENOR.Data.Services;

public interface IWhatsNewService
{
    Task<VersionHistoryEntry?> FindNotesToShowAsync(CancellationToken ct);
}
