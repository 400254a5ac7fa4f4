/*
 * Creates an INodesLoader from a given node browser provider.
 */
using RALBENOR.Utils.Patch;

namespace RALBENOR.Models;

public interface INodesLoaderFabric
{
    INodesLoader GetNodesLoader(INodeBrowserProvider nodeBrowserProvider);
}
