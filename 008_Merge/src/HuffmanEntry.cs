/// <summary>
/// Holds two integers; ReadDynamicTables stores each decoded code length in Symbol.
/// </summary>
internal struct HuffmanEntry
{
    public int Length;

    public int Symbol;
}
