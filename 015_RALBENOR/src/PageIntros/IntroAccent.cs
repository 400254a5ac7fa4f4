/*
 * Names the three accent colours a page intro can use.
 */
namespace RALBENOR.PageIntros;

public enum IntroAccent
{
    Green,
    Purple,
    Yellow
}
