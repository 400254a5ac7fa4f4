/*
 * Four status values, Skipped through PermanentFail, each with an explicit integer.
 */
namespace RalvoVo.Contracts.ScmIntake;

public enum ScmIntakeStatus
{
    Skipped = 0,
    Pending = 1,
    Sent = 2,
    PermanentFail = 3,
}
