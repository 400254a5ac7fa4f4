/*
 * Two line kinds: Applied is 0 and the default, and Adjusted is 1.
 */
using RALBENOR.Data.Models;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2;

public enum DinPixieV2SaveResultLineKind
{
    Applied,
    Adjusted
}
