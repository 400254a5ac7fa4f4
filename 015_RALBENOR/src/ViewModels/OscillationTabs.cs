/*
 * Names the two oscillation tabs: Program and Library.
 */
namespace RALBENOR.ViewModels
{
    public enum OscillationTabs
    {
        Program,

        Library,
    }
}
