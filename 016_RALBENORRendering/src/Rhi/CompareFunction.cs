/*
 * Comparison modes; Always is the zero value and so the default.
 */
namespace RALBENOR.Rendering.Rhi;

public enum CompareFunction
{
    Always,
    Less,
    LessEqual,
    Greater,
    GreaterEqual,
    Equal,
}
