namespace RALBENOR.GDTF.Models.Wheels
{
    using RALBENOR.GDTF.Values;

    /// <summary>
    /// Chromaticity override for a prism facet (<c>PrismFacet</c>, spec §10.3.3.9).
    /// </summary>
    public sealed record PrismFacet
    {
        /// <summary>CIE chromaticity of the facet; null when omitted.</summary>
        public ColorCie? Color { get; init; }

        /// <summary>Rotation of the gobo inside the prism, as the encoded form.</summary>
        public string? Rotation { get; init; }
    }
}
