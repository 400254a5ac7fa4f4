/*
 * Storage form of one scene parameter: a byte value plus oscillator, audio and DMX remote settings
 * as plain numbers and flags. FromState narrows the state's untyped value to a byte through
 * ToByteChecked. ToState writes that byte back and stamps FormatVersion 1. After a round trip the
 * value is therefore a byte, whatever type it had before.
 */
using System;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Models.Store;

public sealed class LedMappingSceneParameterStore
{
    public string Name { get; init; } = string.Empty;
    public byte Value { get; set; }
    public int OscillatorFunc { get; set; }
    public int OscillatorSpeed { get; set; }
    public int OscillatorAmount { get; set; }
    public int OscillatorPhase { get; set; }
    /// <summary>
    /// Defaults to 50 rather than 0, so an instance whose shape is never set reads back with shape
    /// 50.
    /// </summary>
    public int OscillatorShape { get; set; } = 50;
    public bool AudioEnabled { get; set; }
    public int AudioBandIndex { get; set; }
    public int AudioLevel { get; set; }
    public int AudioAttack { get; set; }
    public int AudioRelease { get; set; }
    public bool DmxRemoteEnabled { get; set; }
    public int DmxRemoteUniverse { get; set; }
    public int DmxRemoteChannel { get; set; }

    public static LedMappingSceneParameterStore FromState(LedMappingSceneParameterState state) =>
        new()
        {
            Name = state.Name,
            Value = ToByteChecked(state.Value),
            OscillatorFunc = state.OscillatorFunc,
            OscillatorSpeed = state.OscillatorSpeed,
            OscillatorAmount = state.OscillatorAmount,
            OscillatorPhase = state.OscillatorPhase,
            OscillatorShape = state.OscillatorShape,
            AudioEnabled = state.AudioEnabled,
            AudioBandIndex = state.AudioBandIndex,
            AudioLevel = state.AudioLevel,
            AudioAttack = state.AudioAttack,
            AudioRelease = state.AudioRelease,
            DmxRemoteEnabled = state.DmxRemoteEnabled,
            DmxRemoteUniverse = state.DmxRemoteUniverse,
            DmxRemoteChannel = state.DmxRemoteChannel,
        };

    public LedMappingSceneParameterState ToState() =>
        new()
        {
            Name = Name,
            Value = Value,
            FormatVersion = 1,
            OscillatorFunc = OscillatorFunc,
            OscillatorSpeed = OscillatorSpeed,
            OscillatorAmount = OscillatorAmount,
            OscillatorPhase = OscillatorPhase,
            OscillatorShape = OscillatorShape,
            AudioEnabled = AudioEnabled,
            AudioBandIndex = AudioBandIndex,
            AudioLevel = AudioLevel,
            AudioAttack = AudioAttack,
            AudioRelease = AudioRelease,
            DmxRemoteEnabled = DmxRemoteEnabled,
            DmxRemoteUniverse = DmxRemoteUniverse,
            DmxRemoteChannel = DmxRemoteChannel,
        };

    /// <summary>
    /// Maps each supported runtime type into 0..255. Integers are clamped, so 300 gives 255 and -5
    /// gives 0. Bools give 255 or 0. Floats and doubles are treated as fractions, scaled by 255 and
    /// rounded: 0.5 gives 127.5, which rounds to even, so 128. Vectors use only their X component.
    /// Null and any other type become 0.
    /// </summary>
    private static byte ToByteChecked(object? value) =>
        value switch
        {
            null => default,
            byte b => b,
            bool boolValue => boolValue ? byte.MaxValue : byte.MinValue,
            int i => (byte)Math.Clamp(i, byte.MinValue, byte.MaxValue),
            short s => (byte)Math.Clamp(s, byte.MinValue, byte.MaxValue),
            long l => (byte)Math.Clamp(l, byte.MinValue, byte.MaxValue),
            float f => (byte)Math.Clamp((int)Math.Round(f * (double)byte.MaxValue), byte.MinValue, byte.MaxValue),
            double d => (byte)Math.Clamp((int)Math.Round(d * byte.MaxValue), byte.MinValue, byte.MaxValue),
            System.Numerics.Vector2 v => (byte)Math.Clamp((int)Math.Round(v.X * (double)byte.MaxValue), byte.MinValue, byte.MaxValue),
            System.Numerics.Vector3 v => (byte)Math.Clamp((int)Math.Round(v.X * (double)byte.MaxValue), byte.MinValue, byte.MaxValue),
            System.Numerics.Vector4 v => (byte)Math.Clamp((int)Math.Round(v.X * (double)byte.MaxValue), byte.MinValue, byte.MaxValue),
            _ => default,
        };
}
