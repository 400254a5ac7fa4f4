namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
/// The localization keys for the firmware's machine-readable refusal and
/// adjustment codes.
/// </summary>
public static class DinPixieV2Reasons
{
    /// <summary>
    /// The catch-all key for a reason that has no entry of its own.
    /// </summary>
    public const string UnknownKey = "DinPixieV2_Reason_Unknown";

    /// <summary>
    /// Unlisted codes, including zero, have no entry here and fall to UnknownKey for the caller.
    /// </summary>
    private static readonly IReadOnlyDictionary<byte, string> s_refusalKeys =
        new Dictionary<byte, string>
        {
            [1] = "DinPixieV2_Reason_BadId",
            [2] = "DinPixieV2_Reason_BadOutput",
            [5] = "DinPixieV2_Reason_BadWidth",
            [3] = "DinPixieV2_Reason_BelowMin",
            [4] = "DinPixieV2_Reason_AboveMax",
            [6] = "DinPixieV2_Reason_DeviceOwned"
        };

    /// <summary>
    /// Adjustment codes are a separate space from refusal codes, so the same byte number maps to a
    /// different key in each table.
    /// </summary>
    private static readonly IReadOnlyDictionary<byte, string> s_adjustmentKeys =
        new Dictionary<byte, string>
        {
            [1] = "DinPixieV2_Reason_AdjBelowMin",
            [2] = "DinPixieV2_Reason_AdjAboveMax",
            [3] = "DinPixieV2_Reason_AdjDefaulted",
            [4] = "DinPixieV2_Reason_AdjLimited"
        };

    /// <summary>
    /// Every reason the firmware can refuse a parameter with, keyed by code.
    /// </summary>
    public static IReadOnlyDictionary<byte, string> RefusalKeys => s_refusalKeys;

    /// <summary>
    /// Every reason the firmware can adjust a parameter for, keyed by code.
    /// </summary>
    public static IReadOnlyDictionary<byte, string> AdjustmentKeys => s_adjustmentKeys;
}
