/*
 * Factory that creates a timer, handing it the logger it should use.
 */
using RALBENOR.Data.Logger;

namespace RALBENOR.Data.Timers;

public interface IRalbenorTimerFabric
{
    IRalbenorTimer CreateTimer(IRalbenorLogger logger);
}
