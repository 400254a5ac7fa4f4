/*
 * Exposes a single double Weight value for whatever implements it.
 */
namespace RALBENOR.Data.Fixtures;

public interface IWeight
{
    double Weight { get; }
}
