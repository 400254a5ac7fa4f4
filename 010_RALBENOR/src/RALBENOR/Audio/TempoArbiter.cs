namespace RALBENOR.Audio;

/// <summary>
/// Holds the BPM lock steady through brief irregular rhythms, while still letting the engine
/// re-lock to a genuinely new tempo within a moment.
///
/// Pure policy: it never reads or writes the detector. The engine feeds it the verdict of its
/// periodicity search — <c>(currentLag, currentScore, observedLag, observedScore)</c> — every
/// frame and applies the returned <see cref="TempoVerdict"/>.
///
/// A challenger must agree with itself for <see cref="ConfirmThreshold"/> frames and out-score
/// the incumbent by <see cref="SwitchScoreMargin"/> before the detector moves, so a single
/// spectral flux spike cannot take the lock.
/// </summary>
public sealed class TempoArbiter
{
    /// <summary>Minimum observation score worth acting on.</summary>
    private const double MinObservationScore = 0.004;

    /// <summary>Minimum periodicity score a challenger must reach before the lock moves to it.</summary>
    private const double SwitchMinScore = 0.008;

    /// <summary>Factor by which a challenger's periodicity score must exceed the incumbent's before the lock shifts to it.</summary>
    private const double SwitchScoreMargin = 1.2;

    /// <summary>Frames a challenger candidate must agree with itself before the lock shifts.</summary>
    private const int ConfirmThreshold = 3;

    /// <summary>Frames after which a challenger candidate is dropped.
    /// Scales with the arbiter's own confirmation window.</summary>
    private const int CandidateMaxAge = ConfirmThreshold + 3;

    /// <summary>
    /// Relative tolerance (+-8%) within which two periods count as the same tempo: used both for
    /// matching an observation against the lock and for confirming a challenger.
    /// </summary>
    private const double MatchTolerance = 0.08;

    /// <summary>Per-frame alpha for drifting a tracked period toward fresh evidence.</summary>
    private const double ReinforceAlpha = 0.1;

    double _candidateLag;
    double _candidateScore;
    int _candidateCount;
    int _candidateAge;

    /// <summary>Period of the current challenger, in detector frames. Exposed for tests.</summary>
    public double CandidateLag => _candidateLag;

    /// <summary>Frames the current challenger has agreed with itself. Exposed for tests.</summary>
    public int CandidateCount => _candidateCount;

    /// <summary>Forgets all challengers. The engine calls this whenever the detector itself
    /// latches a new period, so confirmation is always measured from the current state.</summary>
    public void Reset()
    {
        _candidateLag = 0;
        _candidateScore = 0;
        _candidateCount = 0;
        _candidateAge = 0;
    }

    /// <summary>Judges one detector frame.</summary>
    /// <param name="currentLag">The engine's current period, in detector frames. 0 while unlocked.</param>
    /// <param name="currentScore">Periodicity score of the current period.</param>
    /// <param name="observedLag">This frame's strongest observed period, in detector frames.</param>
    /// <param name="observedScore">Its periodicity score (0 when no period was found).</param>
    /// <returns>
    /// <see cref="TempoAction.Reinforce"/> when the observation agrees with the lock,
    /// <see cref="TempoAction.Switch"/> — carrying the challenger's lag — once a genuinely
    /// new tempo has held for <see cref="ConfirmThreshold"/> frames and out-scored the lock,
    /// otherwise <see cref="TempoAction.Hold"/>. Unlocked (<paramref name="currentLag"/> = 0),
    /// any sufficiently strong observation switches immediately.
    /// </returns>
    public TempoVerdict Observe(double currentLag, double currentScore, double observedLag, double observedScore)
    {
        // With no lock, any observation at or above MinObservationScore is adopted at once, with
        // no confirmation. Candidate state is left untouched.
        if (currentLag <= 0)
        {
            return observedScore >= MinObservationScore
                ? new TempoVerdict(TempoAction.Switch, observedLag)
                : new TempoVerdict(TempoAction.Hold, currentLag);
        }

        if (observedScore < MinObservationScore)
        {
            // A weak frame does not reset a challenger. It only ages it, so a short dropout cannot
            // erase progress toward ConfirmThreshold.
            AgeOutCandidate();
            return new TempoVerdict(TempoAction.Hold, currentLag);
        }

        // Agreement is relative to the current lag. With a lock of 50 frames, observations from 46
        // to 54 reinforce it and clear any challenger.
        if (Math.Abs(observedLag - currentLag) / currentLag <= MatchTolerance)
        {
            Reset();
            // The lock moves 10% of the way toward the observation. For example, 50 and 54 give
            // 50.4.
            var reinforced = currentLag * (1.0 - ReinforceAlpha) + observedLag * ReinforceAlpha;
            return new TempoVerdict(TempoAction.Reinforce, reinforced);
        }

        TrackCandidate(observedLag, observedScore);

        // Both conditions must hold. Three agreeing frames are not enough unless the smoothed
        // challenger score is at least 0.008 and more than 1.2 times the current score.
        if (_candidateCount >= ConfirmThreshold && BeatsIncumbent(currentScore))
        {
            // The smoothed challenger lag is captured before Reset zeroes it.
            var switchTo = _candidateLag;
            Reset();
            return new TempoVerdict(TempoAction.Switch, switchTo);
        }

        return new TempoVerdict(TempoAction.Hold, currentLag);
    }

    /// <summary>
    /// Folds the observation into challenger bookkeeping. An observation matching the current
    /// challenger within <see cref="MatchTolerance"/> advances it; any other observation starts a
    /// new challenger. A challenger reaching <see cref="CandidateMaxAge"/> is dropped.
    /// </summary>
    private void TrackCandidate(double observedLag, double observedScore)
    {
        // A lag of 0 means there is no challenger, so the first differing observation always
        // starts a new one.
        if (_candidateLag > 0 && Math.Abs(observedLag - _candidateLag) / _candidateLag <= MatchTolerance)
        {
            _candidateCount++;
            _candidateAge++;
            // Lag and score are smoothed with the same alpha as reinforcement. A single outlying
            // frame therefore shifts the challenger only slightly.
            _candidateLag = _candidateLag * (1.0 - ReinforceAlpha) + observedLag * ReinforceAlpha;
            _candidateScore = _candidateScore * (1.0 - ReinforceAlpha) + observedScore * ReinforceAlpha;
        }
        else
        {
            _candidateLag = observedLag;
            _candidateScore = observedScore;
            _candidateCount = 1;
            _candidateAge = 1;
        }

        // Age counts every frame since the challenger started, including weak frames from
        // AgeOutCandidate. A challenger that is not confirmed within six frames is dropped.
        if (_candidateAge >= CandidateMaxAge)
        {
            Reset();
        }
    }

    /// <summary>
    /// Ages a challenger on a quiet observation and drops it once it reaches
    /// <see cref="CandidateMaxAge"/>.
    /// </summary>
    private void AgeOutCandidate()
    {
        // When there is no challenger, there is nothing to age.
        if (_candidateCount <= 0)
        {
            return;
        }

        _candidateAge++;
        if (_candidateAge >= CandidateMaxAge)
        {
            Reset();
        }
    }

    /// <summary>
    /// The current lock wins by default: the challenger must reach <see cref="SwitchMinScore"/>
    /// and out-score the incumbent by <see cref="SwitchScoreMargin"/>.
    /// </summary>
    private bool BeatsIncumbent(double currentScore)
    {
        // The check is strict greater-than against the margin. A current score of 0.01 requires a
        // challenger score above 0.012.
        return _candidateScore >= SwitchMinScore
            && _candidateScore > currentScore * SwitchScoreMargin;
    }
}

/// <summary>What the engine should do with one detector frame, as decided by <see cref="TempoArbiter.Observe"/>.</summary>
public enum TempoAction
{
    /// <summary>Keep the current period and spend the frame refining it.</summary>
    Hold,

    /// <summary>The observation agrees with the lock — steer the period toward it.</summary>
    Reinforce,

    /// <summary>A genuinely new tempo has out-scored the lock and held it — shift to the challenger carried in the verdict.</summary>
    Switch,
}

/// <summary>
/// The arbiter's instruction for one detector frame: the action and, for
/// <see cref="TempoAction.Switch"/>, the target period in detector frames.
/// </summary>
public readonly record struct TempoVerdict(TempoAction Action, double PeriodFrames);
