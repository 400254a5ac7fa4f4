/*
 * Test availability values: Available is 0 and the default, followed by NeedsUsb and SaveToTest.
 */
using RALBENOR.Data.Models;
using RALBENOR.Data.ViewModels;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2;

public enum DinPixieV2TestAvailability
{
    Available,
    NeedsUsb,
    SaveToTest
}
