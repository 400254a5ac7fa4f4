/*
 * Pixel colour modes; Global is 0 and so the default.
 */
namespace RALBENOR.ViewModels
{
    public enum PixelColorMode
    {
        Global,

        Group,
    }
}
