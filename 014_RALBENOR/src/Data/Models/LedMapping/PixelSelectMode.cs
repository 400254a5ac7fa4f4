/*
 * How a pixel pick combines with the existing selection: replace, add, or toggle.
 */
namespace RALBENOR.Data.Models.LedMapping;

public enum PixelSelectMode
{
    Replace,
    Add,
    Toggle,
}
