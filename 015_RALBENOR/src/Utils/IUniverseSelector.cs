/*
 * Answers whether a given universe counts as selected.
 */
using System.Numerics;
using RALBENOR.Data.Models.Network;

namespace RALBENOR.Utils;

public interface IUniverseSelector
{
    bool CheckUniverseSelected(IUniverse universe);
}
