/*
 * Builds one DMX pattern object from the chosen pattern enum, and returns a new frame for each
 * moment in time. The pattern is picked once in the constructor and then kept. GetNextDmxFrame
 * allocates a fresh zeroed array of dmxSize bytes on every call and lets the pattern write into
 * it, so bytes the pattern does not write come out as 0.
 */
using System;
using RALBENOR.Models;

namespace RALBENOR.Utils.DmxPatternsGenerator;

public sealed class PatternGenerator : IPatternGenerator
{
    private readonly int dmxSize;
    private readonly PatternGeneratorPatterns pattern;
    private readonly IDmxPattern patternGenerator;

    public PatternGenerator(int dmxSize, int pixelSize, PatternGeneratorPatterns pattern)
    {
        this.dmxSize = dmxSize;
        this.pattern = pattern;
        // Reads the Pattern property, so the pattern field has to be set before this switch runs.
        // An enum value with no case throws NotSupportedException here, during construction.
        patternGenerator = Pattern switch
        {
            PatternGeneratorPatterns.ColorFades =>
                new ColorFades(pixelSize),

            PatternGeneratorPatterns.RGBWCycle =>
                new RGBWCycle(pixelSize),

            PatternGeneratorPatterns.CYMKCycle =>
                new CYMKCycle(pixelSize),

            PatternGeneratorPatterns.RGBScroll =>
                new RgbScroll(),

            PatternGeneratorPatterns.RainbowScroll =>
                new RainbowScroll(pixelSize),

            PatternGeneratorPatterns.HueCycle =>
                new HueCycle(pixelSize),

            PatternGeneratorPatterns.AllLedsToRed =>
                new ColorPattern(pixelSize, DmxColors.Red),

            PatternGeneratorPatterns.AllLedsToGreen =>
                new ColorPattern(pixelSize, DmxColors.Green),

            PatternGeneratorPatterns.AllLedsToBlue =>
                new ColorPattern(pixelSize, DmxColors.Blue),

            PatternGeneratorPatterns.AllLedsToWhite =>
                new ColorPattern(pixelSize, DmxColors.White),

            PatternGeneratorPatterns.AllLedsToBlack =>
                new ColorPattern(pixelSize, DmxColors.Black),

            PatternGeneratorPatterns.BrightnessCycle =>
                new BrightnessCycle(),

            _ =>
                throw new NotSupportedException(Pattern.ToString()),
        };
    }

    private int DmxSize => dmxSize;
    private PatternGeneratorPatterns Pattern => pattern;
    private IDmxPattern Generator => patternGenerator;

    public byte[] GetNextDmxFrame(long elapsedMs)
    {
        // A fresh buffer on each call means patterns that write only part of the frame, such as
        // the scroll patterns, leave nothing behind from earlier frames.
        byte[] frame = new byte[DmxSize];

        Generator.FillDmxFrame(frame, elapsedMs);

        return frame;
    }
}
