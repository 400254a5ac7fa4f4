using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>Sets a fader's audio binding: sound level, attack, release and band.</summary>
/// <param name="SoundLevel">A positive level is ignored while another automation source blocks the fader.</param>
public sealed record SetFaderAudioBinding(
	Guid FaderId,
	int SoundLevel,
	int SoundAttack,
	int SoundRelease,
	int SoundBandIndex
	) : IPerformanceShowMutation
{
	public string Description => "Set fader audio binding";

	public IEnumerable<AttributeKey> Touches => [new(FaderId, AttributeKind.AudioBinding)];

	public ShowState Apply(ShowState state)
	{
		// Only a positive level is blocked, so a zero or negative level still goes through while
		// another source holds the fader; the whole binding is then left unchanged, attack,
		// release and band included.
		if (SoundLevel > 0 && SingleAutomationSource.BlockingSource(state, FaderId, LiveAutomationKind.Audio).HasValue)
			return state;
		return state.WithFaderUpdate(FaderId, f => f with
		{
			SoundLevel = SoundLevel,
			SoundAttack = SoundAttack,
			SoundRelease = SoundRelease,
			SoundBandIndex = SoundBandIndex
		});
	}
}
