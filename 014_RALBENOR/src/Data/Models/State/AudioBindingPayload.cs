/*
 * Immutable value holding the four integer audio settings for LiveBindEntry's audio arm.
 */
namespace RALBENOR.Data.Models.State;
public readonly record struct AudioBindingPayload(int SoundLevel, int SoundAttack, int SoundRelease, int SoundBandIndex);
