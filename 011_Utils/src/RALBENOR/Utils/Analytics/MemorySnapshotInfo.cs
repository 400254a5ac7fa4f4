/*
 * Plain settable holder for memory sizes in megabytes, three GC generation values and a
 * fragmentation percentage.
 */
namespace RALBENOR.Utils.Analytics;

public sealed class MemorySnapshotInfo
{
	public double WorkingSetMb { get; set; }
	public double HeapSizeMb { get; set; }
	public double TotalAllocatedMb { get; set; }
	public int GcGen0 { get; set; }
	public int GcGen1 { get; set; }
	public int GcGen2 { get; set; }
	public double FragmentationPct { get; set; }
}
