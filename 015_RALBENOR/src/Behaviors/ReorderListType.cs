/*
 * Names the two kinds of list that can be reordered: programs and banks.
 */
namespace RALBENOR.Behaviors;

public enum ReorderListType
{
    Programs,
    Banks
}
