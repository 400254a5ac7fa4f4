/*
 * Connects the document to the session channel. In the server role it answers a plugin Hello with
 * Welcome and then a full Snapshot, copies incoming fader values into the value tier, and forwards
 * mapping, time and program-change messages to the public callbacks. OnAppStateChangedAsync lets
 * the app rebuild the structural tier under the document lock and sends a new Snapshot only when
 * the content hash changes. SendSnapshotAsync builds the structure, session selection and look
 * palette into one FlatBuffers message while holding the lock, then sends it after releasing the
 * lock. In the client role the constructor wires no session handlers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Time;
using RALBENOR.VstPlugin.Ipc;
using Google.FlatBuffers;
using Serilog;


namespace RALBENOR.VstPlugin.Ipc;


/// <summary>Translates RalbenorDocument state to/from FlatBuffers messages and
/// runs them through SessionChannel.</summary>
public sealed class RalbenorSync
{
	private readonly SessionChannel _session;
	private readonly RalbenorDocument _doc;
	private readonly Role _role;
	private readonly IBackgroundWork _backgroundWork;

	public Action<ushort, byte, RalbenorVstIpc.SourceTag>? OnFaderValueIn;
	public Action<ushort, ushort, uint>? OnMappingRequested;
	public Action<double, double, double>? OnTimeInfoIn;
	public Action<byte, byte, RalbenorVstIpc.SourceTag>? OnProgramChangeIn;
	public Action? OnHandshakeComplete;
	/// <summary>Fires on the server after it has sent a Snapshot.</summary>
	public Action? OnSnapshotSent;
	public Action<string>? OnPluginHello;

	public RalbenorSync(SessionChannel session, RalbenorDocument doc, Role role,
		IBackgroundWork? backgroundWork = null)
	{
		_session = session;
		_doc = doc;
		_role = role;
		_backgroundWork = backgroundWork ?? new TaskRunBackgroundWork();
		if (_role == Role.Server)
		{
			_session.OnHelloReceived = (hello, responder) =>
			{
				Log.Information("RalbenorSync: Hello received, replying with Welcome+Snapshot");
				OnPluginHello?.Invoke(hello.PluginSourceId ?? "");
				// Welcome and Snapshot run as background work so the Hello callback returns at
				// once. They are awaited in sequence, so the Snapshot always follows the Welcome,
				// and OnHandshakeComplete fires only after both, just after OnSnapshotSent.
				_backgroundWork.Run(async () =>
				{
					await responder.SendWelcomeAsync("emuapp",
						new[] { "ops-log" }).ConfigureAwait(false);
					await SendSnapshotAsync().ConfigureAwait(false);
					OnHandshakeComplete?.Invoke();
				});
			};

			_session.OnValueTickReceived = tick =>
			{
				for (int i = 0; i < tick.UpdatesLength; i++)
				{
					var u = tick.Updates(i).Value;
					// An id at or above MaxFaders would index past the value arrays, so that
					// update is skipped and the rest of the tick is still applied.
					if (u.Id >= RalbenorDocument.MaxFaders) continue;

					// Echo-guard: drop own-origin faders (App and the Osc output
					// sources) so they are not echoed back and forth.
					var s = u.Source;
					bool own = s == RalbenorVstIpc.SourceTag.App
						|| s == RalbenorVstIpc.SourceTag.Osc1
						|| s == RalbenorVstIpc.SourceTag.Osc2
						|| s == RalbenorVstIpc.SourceTag.Osc3;
					if (own)
					{
						Log.Verbose("[FADER-SYNC] dropping own-origin echo id={Id} src={Src}",
							u.Id, u.Source);
						continue;
					}

					// Written without the document lock. The value and its source are stored
					// before the callback runs, so a handler that reads the arrays sees this
					// update.
					_doc.Values.FaderValues[u.Id] = u.Value;
					_doc.Values.FaderSources[u.Id] = u.Source;
					OnFaderValueIn?.Invoke(u.Id, u.Value, u.Source);
				}
			};
			_session.OnMappingRequest = req =>
			{
				OnMappingRequested?.Invoke(req.FaderIndex, req.VstParamId, req.BasedOnRevision);
			};
			_session.OnTimeInfoReceived = t =>
			{
				// A message without a TimeInfo table is ignored, not forwarded with default
				// numbers.
				if (t.TimeInfo.HasValue)
				{
					var ti = t.TimeInfo.Value;
					OnTimeInfoIn?.Invoke(ti.Bpm, ti.Ppq, ti.Bar);
				}
			};
			_session.OnProgramChangeReceived = pc =>
			{
				if (pc.Change.HasValue)
				{
					var ch = pc.Change.Value;
					OnProgramChangeIn?.Invoke(ch.Program, ch.Bank, ch.Source);
				}
			};
		}
	}

	public async Task OnAppStateChangedAsync(Action<RalbenorDocument> rebuild)
	{
		byte[] oldHash;
		// The rebuild and its hash run under the lock so a concurrent snapshot never reads a
		// half-built structure or a hash that does not match it.
		lock (_doc.Lock)
		{
			// Copied so the comparison below uses the bytes from before the rebuild, even if
			// rebuild changes that array.
			oldHash = (byte[])_doc.Structural.ContentHash.Clone();
			rebuild(_doc);
			_doc.RecomputeContentHash();
		}
		// An unchanged hash means the rebuild produced identical structure, so there is no version
		// bump and no Snapshot. For example, renaming a bank changes the hash and moves Version
		// from 3 to 4 before the Snapshot is built, so the message carries 4.
		if (!oldHash.AsSpan().SequenceEqual(_doc.Structural.ContentHash))
		{
			Log.Debug("RalbenorSync: structural hash changed — sending Snapshot version={Version}",
				_doc.Structural.Version + 1);
			_doc.Structural.Version++;
			await SendSnapshotAsync().ConfigureAwait(false);
		}
	}

	/// <summary>Server → client: announce that a fader's VST id mapping changed.</summary>
	public Task SendMappingChangedAsync(
		ushort faderIndex, ushort vstParamId, uint revision,
		bool accepted = true, string rejectReason = "")
	{
		// Passes straight through to the session; with the defaults the change is reported as
		// accepted with an empty reason.
		return _session.SendMappingChangedAsync(faderIndex, vstParamId, revision,
			accepted, rejectReason);
	}

	public async Task SendSnapshotAsync()
	{
		// The message is built inside the lock and sent after it, so the send is not awaited while
		// the lock is held.
		var fbb = new FlatBufferBuilder(4096);

		string showName; byte[] hash; RalbenorDocument.StructuralTier s;
		byte bank, prog; ulong version; Offset<RalbenorVstIpc.SnapshotMsg> snapOff;
		lock (_doc.Lock)
		{
			showName = _doc.Structural.ShowName;
			hash = (byte[])_doc.Structural.ContentHash.Clone();
			// s is a reference, not a copy: the lists below are read inside the lock, so a concurrent
			// rebuild cannot change them while the snapshot is built.
			s = _doc.Structural;
			bank = _doc.Session.ActiveBank;
			prog = _doc.Session.ActiveProgram;
			version = _doc.Structural.Version;
			Log.Information("RalbenorSync: sending Snapshot show={Show} version={Ver}", showName, version);

			// FlatBuffers does not allow nested building, so every string and vector is created
			// before StartSnapshotMsg. Inside each Select, the name string is also created before
			// its own table for the same reason.
			var showOff = fbb.CreateString(showName);
			var hashOff = RalbenorVstIpc.SnapshotMsg.CreateContentHashVector(fbb, hash);

			var bankOffsets = s.Banks.Select(b =>
				RalbenorVstIpc.BankDef.CreateBankDef(fbb, b.Index, fbb.CreateString(b.Name))).ToArray();
			// An empty list gives a default zero offset instead of an empty vector; the same
			// pattern repeats for each list below.
			var banksVec = bankOffsets.Length == 0 ? default(VectorOffset) :
				RalbenorVstIpc.SnapshotMsg.CreateBanksVector(fbb, bankOffsets);

			var progOffsets = s.Programs.Select(p =>
				RalbenorVstIpc.ProgramDef.CreateProgramDef(fbb, p.Index, fbb.CreateString(p.Name))).ToArray();
			var progsVec = progOffsets.Length == 0 ? default(VectorOffset) :
				RalbenorVstIpc.SnapshotMsg.CreateProgramsVector(fbb, progOffsets);

			var fixOffsets = s.Fixtures.Select(f =>
			{
				var n = fbb.CreateString(f.Name);
				var m = fbb.CreateString(f.Manufacturer);
				var fis = RalbenorVstIpc.FixtureDef.CreateFaderIndicesVector(fbb, f.FaderIndices.ToArray());
				return RalbenorVstIpc.FixtureDef.CreateFixtureDef(fbb,
					f.Index, n, m, f.DmxStart, f.DmxEnd, fis);
			}).ToArray();
			var fixVec = fixOffsets.Length == 0 ? default(VectorOffset) :
				RalbenorVstIpc.SnapshotMsg.CreateFixturesVector(fbb, fixOffsets);

			var faderOffsets = s.FaderDefs.Select(fd =>
			{
				var n = fbb.CreateString(fd.Name);
				return RalbenorVstIpc.FaderDef.CreateFaderDef(fbb,
					fd.Index, n, fd.VstId, fd.DmxAddress, fd.FixtureIndex);
			}).ToArray();
			var faderDefsVec = faderOffsets.Length == 0 ? default(VectorOffset) :
				RalbenorVstIpc.SnapshotMsg.CreateFaderDefsVector(fbb, faderOffsets);

			var mapOffsets = s.Mappings.Select(m =>
				RalbenorVstIpc.MappingDef.CreateMappingDef(fbb, m.FaderIndex, m.VstParamId, m.Revision)).ToArray();
			var mapsVec = mapOffsets.Length == 0 ? default(VectorOffset) :
				RalbenorVstIpc.SnapshotMsg.CreateMappingsVector(fbb, mapOffsets);

			// Fader look-state palette (order = FaderLookPalette.All; look byte =
			// index into it). Always sent so the plugin's palette index never
			// goes stale.
			var palColors = FaderLookPalette.All;
			RalbenorVstIpc.SnapshotMsg.StartPaletteVector(fbb, palColors.Length);
			// FlatBuffers builds vectors back to front, so pushing from the last color to the
			// first leaves the palette in FaderLookPalette.All order, with index 0 first.
			for (int i = palColors.Length - 1; i >= 0; i--)
				RalbenorVstIpc.LookColors.CreateLookColors(fbb, palColors[i].Selected, palColors[i].Unselected, palColors[i].Text);
			var paletteVec = fbb.EndVector();

			RalbenorVstIpc.SnapshotMsg.StartSnapshotMsg(fbb);
			RalbenorVstIpc.SnapshotMsg.AddShowName(fbb, showOff);
			RalbenorVstIpc.SnapshotMsg.AddBanks(fbb, banksVec);
			RalbenorVstIpc.SnapshotMsg.AddPrograms(fbb, progsVec);
			RalbenorVstIpc.SnapshotMsg.AddFixtures(fbb, fixVec);
			RalbenorVstIpc.SnapshotMsg.AddFaderDefs(fbb, faderDefsVec);
			RalbenorVstIpc.SnapshotMsg.AddMappings(fbb, mapsVec);
			RalbenorVstIpc.SnapshotMsg.AddActiveBank(fbb, bank);
			RalbenorVstIpc.SnapshotMsg.AddActiveProgram(fbb, prog);
			RalbenorVstIpc.SnapshotMsg.AddStructuralVersion(fbb, version);
			RalbenorVstIpc.SnapshotMsg.AddContentHash(fbb, hashOff);
			RalbenorVstIpc.SnapshotMsg.AddPalette(fbb, paletteVec);
			snapOff = RalbenorVstIpc.SnapshotMsg.EndSnapshotMsg(fbb);
		}

		// The session channel finishes and sends the buffer. OnSnapshotSent fires only after this
		// send completes, and not if it throws.
		await _session.SendSnapshotAsync(fbb, snapOff.Value).ConfigureAwait(false);
		OnSnapshotSent?.Invoke();
	}
}
