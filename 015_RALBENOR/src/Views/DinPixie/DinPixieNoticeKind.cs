/*
 * Notice kinds; Warning is 0, so it is the default value.
 */
namespace RALBENOR.Views.DinPixie;

public enum DinPixieNoticeKind
{
    Warning,
    Success,
    Info,
    Error
}
