/*
 * Loads shaders asynchronously through one cancellable call.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils.LedMapping;

public interface ISceneLoader
{
    Task FillShadersAsync(CancellationToken cancellationToken);
}
