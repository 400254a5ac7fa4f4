/*
 * Names three selection gestures: plain, toggle and range.
 */
namespace RALBENOR.Services;

public enum SelectGesture
{
    Plain,
    Toggle,
    Range
}
