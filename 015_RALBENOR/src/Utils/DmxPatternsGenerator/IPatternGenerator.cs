namespace RALBENOR.Utils.DmxPatternsGenerator
{
    /// <summary>
    /// Test patterns that GetNextDmxFrame can produce.
    /// </summary>
    public enum PatternGeneratorPatterns
    {
        ColorFades,
        RGBWCycle,
        CYMKCycle,
        RGBScroll,
        RainbowScroll,
        HueCycle,
        AllLedsToRed,
        AllLedsToGreen,
        AllLedsToBlue,
        AllLedsToWhite,
        AllLedsToBlack,
        BrightnessCycle
    }

    /// <summary>
    /// Provides access to the generation of dmx-packages that can be directly sent to a dmx-controller
    /// </summary>
    public interface IPatternGenerator
    {
        /// <summary>
        /// Returns the frame for the elapsed time, ready to send as it is.
        /// </summary>
        byte[] GetNextDmxFrame(long elapsed);
    }
}
