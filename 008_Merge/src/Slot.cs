/// <summary>
/// Pairs an integer index with an untyped object payload.
/// </summary>
internal struct Slot
{
    public int Index;

    public object Payload;
}
