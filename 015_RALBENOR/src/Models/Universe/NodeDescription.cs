namespace RALBENOR.Models.Universe
{
    /// <summary>Descriptor of the virtual universe on the device's side</summary>
    public sealed record NodeDescription(string Source, ushort UniverseId)
    {
        /// <inheritdoc />
        public override string ToString() => $"{Source}/{UniverseId}";
    }
}
