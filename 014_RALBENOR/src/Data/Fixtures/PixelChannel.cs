namespace RALBENOR.Data.Fixtures
{
    /// <summary>The two slots a colour channel occupies when it runs at 16 bit.</summary>
    public readonly record struct PixelChannel(int Coarse, int Fine)
    {
        /// <summary>
        /// Both slots at -1 mean the colour is absent from the pixel.
        /// </summary>
        public static readonly PixelChannel None = new(-1, -1);

        /// <summary><see langword="true"/> when the colour has a slot at all.</summary>
        public bool Exists => this.Coarse >= 0;

        /// <summary>The colour runs at 16 bit rather than 8.</summary>
        public bool HasFine => this.Fine >= 0;
    }
}
