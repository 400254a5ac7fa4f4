using RALBENOR.Audio;
using Xunit;

namespace RALBENOR.Tests.Utils;

/// <summary>Tempo from the audio spectrum: beat detection and the tempo arbiter's rules.</summary>
[Collection(CpuHeavyCollection.Name)]
public class AudioTempoTests
{
    [Fact]
    public void BeatDetector_FindsTheTempoOfAKickDrumAt100Bpm()
    {
        const uint rate = 48000;
        const int fft = 8192, hop = 256; // 187.5 frames per second
        var detector = new BeatDetector(rate, fft, hop);
        var quiet = new float[fft / 2 + 1];
        var kick = new float[fft / 2 + 1];
        for (int i = 0; i < kick.Length; i++)
            kick[i] = i * rate / (double)fft < 150 ? 10f : 0.01f;
        Array.Fill(quiet, 0.01f);

        double framesPerBeat = rate / (double)hop * 60.0 / 100.0;
        double next = 0;
        for (int frame = 0; frame < 188 * 20; frame++)
        {
            bool onBeat = frame >= next;
            if (onBeat) next += framesPerBeat;
            detector.ProcessFrame(onBeat ? kick : quiet);
        }

        Assert.InRange(detector.TempoBpm, 96, 104);
        Assert.True(detector.Confidence > 0);
    }

    [Fact]
    public void TempoArbiter_AdoptsAtOnceWhenUnlocked_ButNeedsConfirmationToSwitch()
    {
        var arbiter = new TempoArbiter();
        Assert.Equal(new TempoVerdict(TempoAction.Switch, 94), arbiter.Observe(0, 0, 94, 0.01));
        Assert.Equal(TempoAction.Hold, arbiter.Observe(0, 0, 94, 0.001).Action);

        Assert.Equal(TempoAction.Reinforce, arbiter.Observe(94, 0.01, 96, 0.01).Action);

        Assert.Equal(TempoAction.Hold, arbiter.Observe(94, 0.01, 70, 0.02).Action);
        Assert.Equal(TempoAction.Hold, arbiter.Observe(94, 0.01, 70, 0.02).Action);
        var verdict = arbiter.Observe(94, 0.01, 70, 0.02);
        Assert.Equal(TempoAction.Switch, verdict.Action);
        Assert.Equal(70, verdict.PeriodFrames, 3);
    }
}

/// <summary>Audio input through the program's audio control and the capture-device stand-in.</summary>
[Collection(CpuHeavyCollection.Name)]
public class AudioInputTests
{
    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public void AudioControl_OpensTheConfiguredInput_AndReportsItsLevelsAndSpectrum()
    {
        var dispatcher = global::Avalonia.Threading.Dispatcher.UIThread;
        var config = new AudioConfig { SelectedAudioInputName = "Stand-in metronome" };
        config.MigrateIfNeeded();
        using var control = new AudioControl(config);

        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline && !(control.IsActive && control.AudioSub > 0 && control.GetSpectrumSnapshot() is not null))
        {
            dispatcher.RunJobs();
            Thread.Sleep(20);
        }

        Assert.Contains("Stand-in metronome", control.AudioInputsList);
        Assert.True(control.IsActive);
        Assert.True(control.AudioSub > 0);
        var spectrum = control.GetSpectrumSnapshot()!.Value.Span;
        int bin60Hz = (int)Math.Round(60.0 * 8192 / 48000);
        int loudest = 0;
        for (int i = 1; i < spectrum.Length; i++) if (spectrum[i] > spectrum[loudest]) loudest = i;
        Assert.InRange(loudest, bin60Hz - 2, bin60Hz + 2);
    }
}
