/*
 * Row kinds Choice, Number or Toggle; the default value is Choice.
 */
namespace RALBENOR.ViewModels.DinPixieV2;

public enum DinPixieV2RowKind
{
    Choice,
    Number,
    Toggle
}
