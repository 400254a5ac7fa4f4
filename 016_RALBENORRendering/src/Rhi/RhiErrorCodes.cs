/*
 * Integer result codes, with Ok as zero and four error kinds numbered one to four.
 */
namespace RALBENOR.Rendering.Rhi;

public static class RhiErrorCodes
{
    public const int Ok = 0;
    public const int InvalidArg = 1;
    public const int LookupFailed = 2;
    public const int AppleFramework = 3;
    public const int Internal = 4;
}
