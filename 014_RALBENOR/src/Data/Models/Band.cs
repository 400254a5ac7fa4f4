/*
 * Four bands named sub, low, mid and high, in that declaration order.
 */
namespace RALBENOR.Data.Models;

public enum Band
{
    Sub,
    Low,
    Mid,
    High
}
