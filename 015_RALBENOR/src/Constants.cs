/*
 * Holds shared constants: a relative LED-mapping move step of 0.01 and a fixed width and height.
 */
namespace RALBENOR
{
    public static class Constants
    {
        public const double LedMappingMoveStepRelative = 0.01;
        public const double HardcodedHeight2Const = 600;
        public const double HardcodedWidth2Const = 800;
    }
}
