/*
 * Holds two integers as a mutable value pair.
 */
namespace RALBENOR.Output;

internal struct IntPair
{
    public int First;
    public int Second;
}
