namespace RALBENOR.Utils.RecycleBin
{
    /// <summary>What the system's recycle bin answered a recycle or a permanent delete with.</summary>
    public enum RecycleResult
    {
        /// <summary>The items went to the recycle bin, or were deleted when that was asked.</summary>
        Moved,

        /// <summary>The recycle bin can't take the items (e.g. no bin on that drive); a permanent delete may still work.</summary>
        CantRecycle,

        /// <summary>An item is held open by another app.</summary>
        InUse,

        /// <summary>The operation failed for another reason.</summary>
        Failed
    }
}
