/*
 * Exposes one byte-valued scene parameter with a minimum, a maximum and a settable Value, a
 * separate getter and setter named for background-thread use, an optional fader to track until
 * unsubscribed, and disposal.
 */
using RALBENOR.Data.Models;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Models.LedMapping;

public interface IOpenGlSceneParameterViewModel : IDisposable
{
    LocalizedValue<string> Name { get; init; }

    byte MinValue { get; }

    byte MaxValue { get; }

    byte Value { get; set; }

    byte BackgroundThreadSafeValue { get;}

    void SetValueFromTheBackgroundThread(byte value);

    int ManagedByDmxAddress { get; set; }

    void SetFaderToTrackValue(IFaderViewModel faderViewModel);

    void UnsubscirbeFromFader();
}
