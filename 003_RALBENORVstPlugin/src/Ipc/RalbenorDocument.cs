/*
 * Holds the shared structural, session and value state as public mutable fields and reduces the
 * structural tier to a 16-byte content fingerprint. RecomputeContentHash writes every structural
 * list into memory in a fixed order and hashes the bytes with XxHash128. RalbenorSync compares
 * that hash before and after a rebuild under Lock to decide whether to send a new snapshot. The
 * value arrays have a fixed length of MaxFaders and are indexed directly by fader id.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;


namespace RALBENOR.VstPlugin.Ipc;


/// <summary>The one authoritative store behind the Realtime↔App seam,
/// split into structural, session and value tiers. The structural tier is
/// rebuilt through RalbenorSync.OnAppStateChangedAsync.</summary>
public sealed class RalbenorDocument
{
	/// <summary>
	/// Each tier is a public field that callers mutate in place; Lock guards structural rebuilds
	/// and snapshot reads, and value writes in RalbenorSync do not take it.
	/// </summary>
	public readonly StructuralTier Structural = new();
	public readonly SessionTier Session = new();
	public readonly ValuesTier Values = new();

	public readonly object Lock = new();

	public sealed class BankInfo
	{
		public byte Index;
		public string Name = "";
	}
	public sealed class ProgramInfo
	{
		public byte Index;
		public string Name = "";
	}
	public sealed class FixtureInfo
	{
		public ushort Index;
		public string Name = "";
		public string Manufacturer = "";
		public ushort DmxStart;
		public ushort DmxEnd;
		public List<ushort> FaderIndices = new();
	}
	public sealed class FaderDefInfo
	{
		public ushort Index;
		public string Name = "";
		public ushort VstId;
		public ushort DmxAddress;
		/// <summary>
		/// Defaults to -1, and the hash writes it as a signed 16-bit value.
		/// </summary>
		public short FixtureIndex = -1;
	}
	public sealed class MappingInfo
	{
		public ushort FaderIndex;
		public ushort VstParamId;
		public uint Revision;
	}

	public sealed class StructuralTier
	{
		public ulong Version;
		public string ShowName = "";
		public List<BankInfo> Banks = new();
		public List<ProgramInfo> Programs = new();
		public List<FixtureInfo> Fixtures = new();
		public List<FaderDefInfo> FaderDefs = new();
		public List<MappingInfo> Mappings = new();
		/// <summary>
		/// Sixteen bytes, the size of an XxHash128 result; RecomputeContentHash replaces this array
		/// with a new one rather than writing into it.
		/// </summary>
		public byte[] ContentHash = new byte[16];
	}

	public sealed class SessionTier
	{
		public byte ActiveBank = 0xFF;
		public byte ActiveProgram = 0xFF;
	}

	/// <summary>
	/// Sets the length of every ValuesTier array; RalbenorSync skips incoming fader updates whose
	/// id is at or above this, so an accepted id always indexes inside the arrays.
	/// </summary>
	public const int MaxFaders = 16384;

	public sealed class ValuesTier
	{
		public byte[] FaderValues = new byte[MaxFaders];
		public RalbenorVstIpc.SourceTag[] FaderSources =
			new RalbenorVstIpc.SourceTag[MaxFaders];
		public byte[] ShownValues = new byte[MaxFaders];
		public RalbenorVstIpc.FaderLook[] ShownLooks =
			new RalbenorVstIpc.FaderLook[MaxFaders];
	}

	/// <summary>
	/// Each list is preceded by its count, so entries of adjacent lists cannot run together.
	/// Entries are written in list order, so reordering the banks alone changes the hash. Version
	/// and ContentHash are not written, so bumping the version leaves the hash unchanged.
	/// </summary>
	public void RecomputeContentHash()
	{
		var hasher = new XxHash128();
		using var ms = new MemoryStream();
		using var w = new BinaryWriter(ms, Encoding.UTF8);
		// Writes each string as a uint of its char count followed by its UTF-8 bytes.
		void WriteStr(string s) { w.Write((uint)s.Length); w.Write(Encoding.UTF8.GetBytes(s)); }
		WriteStr(Structural.ShowName);
		w.Write((uint)Structural.Banks.Count);
		foreach (var b in Structural.Banks) { w.Write(b.Index); WriteStr(b.Name); }
		w.Write((uint)Structural.Programs.Count);
		foreach (var p in Structural.Programs) { w.Write(p.Index); WriteStr(p.Name); }
		w.Write((uint)Structural.Fixtures.Count);
		foreach (var f in Structural.Fixtures)
		{
			w.Write(f.Index); WriteStr(f.Name); WriteStr(f.Manufacturer);
			w.Write(f.DmxStart); w.Write(f.DmxEnd);
			w.Write((uint)f.FaderIndices.Count);
			foreach (var fi in f.FaderIndices) w.Write(fi);
		}
		w.Write((uint)Structural.FaderDefs.Count);
		foreach (var fd in Structural.FaderDefs)
		{ w.Write(fd.Index); WriteStr(fd.Name); w.Write(fd.VstId); w.Write(fd.DmxAddress); w.Write(fd.FixtureIndex); }
		w.Write((uint)Structural.Mappings.Count);
		foreach (var m in Structural.Mappings)
		{ w.Write(m.FaderIndex); w.Write(m.VstParamId); w.Write(m.Revision); }
		w.Flush();
		hasher.Append(ms.ToArray());
		// GetHashAndReset returns a new 16-byte array, which becomes the ContentHash.
		Structural.ContentHash = hasher.GetHashAndReset();
	}
}
