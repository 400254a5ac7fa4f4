/*
 * Severity values in declaration order 0 to 3: Success, NoChange, Warning, Error.
 */
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.ViewModels.DinPixieV2;

public enum DinPixieV2SaveResultSeverity
{
    Success,
    NoChange,
    Warning,
    Error
}
