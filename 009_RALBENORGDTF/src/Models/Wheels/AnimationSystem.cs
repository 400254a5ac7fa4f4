namespace RALBENOR.GDTF.Models.Wheels
{
    /// <summary>
    /// Form / 3D rotation pattern applied to a slot (<c>AnimationSystem</c>, spec §10.3.3.6).
    /// </summary>
    public sealed record AnimationSystem
    {
        /// <summary>First form point in normalised wheel space.</summary>
        public (float X, float Y) P1 { get; init; }

        /// <summary>Second form point.</summary>
        public (float X, float Y) P2 { get; init; }

        /// <summary>Third form point.</summary>
        public (float X, float Y) P3 { get; init; }

        /// <summary>Optional explicit radius.</summary>
        public float Radius { get; init; }
    }
}
