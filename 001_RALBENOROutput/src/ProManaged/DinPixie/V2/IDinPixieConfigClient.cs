using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// What a unit's own settings look like - read, check and save.
/// </summary>
public interface IDinPixieConfigClient
{
    /// <summary>The whole list - the unit's own values with a revision that marks what they were read at</summary>
    Task<DinPixieConfigQueryResult> ReadAsync(CancellationToken cancellationToken);

    /// <summary>The outcome the unit would allow and why it would not, with no effect at all</summary>
    Task<DinPixieConfigQueryResult> CheckAsync(IReadOnlyDictionary<DinPixieConfigKey, uint> changes, CancellationToken cancellationToken);

    /// <summary>Starts saving the changes</summary>
    Task<DinPixieConfigSaveStart> SaveAsync(uint revision, IReadOnlyDictionary<DinPixieConfigKey, uint> changes, CancellationToken cancellationToken);
}
