/*
 * Switch polarity, normally open or normally closed, with fixed values 0 and 1.
 */
namespace RALBENOR.Data.Footswitch;

public enum FootswitchType
{
    NormallyOpen = 0,
    NormallyClosed = 1
}
