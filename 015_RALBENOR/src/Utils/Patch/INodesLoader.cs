using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils.Patch;

/// <summary>Loads the shipped fixture-library nodes used to seed default custom fixtures.</summary>
public interface INodesLoader
{
	/// <summary>Returns the shipped library nodes, built once per app run and shared.</summary>
	Task<IEnumerable<Data.Fixtures.Node>> GetNodesAsync(CancellationToken cancellationToken);
}
