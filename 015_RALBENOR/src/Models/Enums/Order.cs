/*
 * Lists three orderings: a Default choice and the two sort directions.
 */
namespace RALBENOR.Models.Enums;

public enum Order
{
    Default,
    Ascending,
    Descending
}
