using RALBENOR.Utils.RecycleBin;

namespace RALBENOR.Utils.Interfaces;

/// <summary>The operating system's recycle bin / trash. Calls block; they are made on the recycle-bin worker.</summary>
public interface ISystemRecycleBin
{
    RecycleOutcome Recycle(IReadOnlyList<string> paths);

    RecycleOutcome DeletePermanently(IReadOnlyList<string> paths);
}
