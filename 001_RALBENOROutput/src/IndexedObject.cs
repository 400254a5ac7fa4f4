/*
 * Pairs an integer index with an arbitrary object value.
 */
namespace RALBENOR.Output;

internal struct IndexedObject
{
    public int  Index;
    public object Value;
}
