/*
 * Says whether the rows after the first keep the first row's direction or reverse it.
 */
namespace RALBENOR.Models.LedMapping;

public enum NextRowsDirection
{
    TheSame,
    Opposite
}
