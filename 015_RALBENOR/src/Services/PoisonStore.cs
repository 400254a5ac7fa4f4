using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using RALBENOR.Data;
using RALBENOR.Merge.Security;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Services;

/// <summary>
/// In-memory <see cref="IPoisonStore"/> implementation for the merge kernel's
/// intrusion-detection probes.
///
/// <para>
/// Every internal structure is allocated at construction (a fixed-size grid
/// indexed by enum value). The poison path only writes a fixed slot.
/// </para>
///
/// <para>
/// <see cref="IsClean"/> is the cheap &quot;anything going on?&quot; short-circuit.
/// </para>
/// </summary>
public sealed class PoisonStore : IPoisonStore
{
    /// <summary>Number of <see cref="PoisonSource"/> values (the grid's first axis).</summary>
    private static readonly int SourceCount = Enum.GetValues<PoisonSource>().Length;

    /// <summary>Number of <see cref="PoisonTarget"/> values (the grid's second axis).</summary>
    private static readonly int TargetCount = Enum.GetValues<PoisonTarget>().Length;

    private readonly ITimingProvider _timing;

    /// <summary>
    /// The fixed grid of poison slots, indexed as
    /// <c>(int)source * TargetCount + (int)target</c>. Allocated once,
    /// then each slot is a single reference written with
    /// <see cref="Interlocked.CompareExchange{T}(ref T, T, T)"/>.
    ///
    /// <para>
    /// The grid starts all-<c>null</c> and is only ever written with a
    /// compare-exchange that succeeds solely on <c>null</c>: the <b>first</b>
    /// latch for a given <c>(source, target)</c> pair wins, every later call is
    /// a no-op. A concurrent reader either sees <c>null</c> (not latched yet)
    /// or an immutable slot.
    /// </para>
    /// </summary>
    private readonly PoisonEntry[] _slots;

    /// <summary>
    /// Stage-entry thresholds, drawn from the session seed once at
    /// construction and stored, so every evaluation reads the same boundaries.
    /// </summary>
    private readonly double _slowedStart;

    private readonly double _heavyStart;
    private readonly double _wedgeStart;
    private readonly double _capRampStart;

    /// <summary>
    /// <see langword="false"/> after the first successful latch; never cleared.
    /// </summary>
    public bool IsClean => this._isClean;

    /// <summary>Latched on the first latch; never cleared mid-session.</summary>
    private volatile bool _isClean = true;

    /// <summary>
    /// Optional notification invoked with the <c>(source, target)</c> pair
    /// that actually latched. Fires at most once per latched pair.
    /// </summary>
    private readonly Action<PoisonSource, PoisonTarget>? _onLatched;

    /// <param name="timing">
    /// The project's clock, used to stamp each latch.
    /// </param>
    public PoisonStore(ITimingProvider timing, Action<PoisonSource, PoisonTarget>? onLatched = null)
    {
        this._timing = timing;
        this._onLatched = onLatched;
        this._slots = new PoisonEntry[PoisonStore.SourceCount * PoisonStore.TargetCount];

        // Draw the stage seed once and derive the thresholds. Done at
        // construction so every evaluation for this session shares one timeline.
        byte[] hashBytes = PoisonStore.DrawSessionSeed();

        // Thresholds are cumulative, each stage starting after the previous one. For example, seed
        // bytes 7, 3, 0, 15 give 19, 27, 37, 62. The overall ranges are 12-20, 17-35, 27-55 and
        // 37-80, so each stage is at least 5 or 10 units wide and the ramps never divide by zero.
        this._slowedStart = 12d + (hashBytes[0] % 9); // 12-20
        this._heavyStart = this._slowedStart + 5d + (hashBytes[1] % 11); // +5-15
        this._wedgeStart = this._heavyStart + 10d + (hashBytes[2] % 11); // +10-20
        this._capRampStart = this._wedgeStart + 10d + (hashBytes[3] % 16); // +10-25
    }

    /// <summary>The session seed: <c>SHA256(pid XOR tickCount)</c>; the first four bytes are used.</summary>
    private static byte[] DrawSessionSeed()
    {
        // Mixing the process id with uptime ticks gives each process and launch a different seed,
        // so the stage boundaries differ per session.
        int pid = Environment.ProcessId;
        long ticks = Environment.TickCount64;

        // pid is widened to long before the XOR, so eight bytes are hashed. Only bytes 0-3 of the
        // 32-byte digest are read by the constructor.
        return SHA256.HashData(BitConverter.GetBytes(pid ^ ticks));
    }

    /// <summary>Index into <see cref="_slots"/> for a <c>(source, target)</c> pair.</summary>
    private int SlotIndex(PoisonSource source, PoisonTarget target)
    {
        // Row-major layout: every source owns a contiguous run of TargetCount slots. This depends
        // on both enums having dense values from zero below their Length.
        return ((int)source * PoisonStore.TargetCount) + (int)target;
    }

    public void Poison(PoisonSource source)
    {
        // Read once so every target latched by this call shares the same PoisonedAt stamp.
        DateTimeOffset now = this._timing.GetNowUtc();

        // The budget table decides which targets a source touches. A source with no entries
        // latches nothing and leaves IsClean unchanged.
        foreach ((PoisonTarget target, double budgetMs) in PoisonBudget.For(source))
        {
            // The entry is built before the compare-exchange. When another caller has already
            // latched the slot, it is simply discarded.
            var entry = new PoisonEntry { PoisonedAt = now, BudgetMs = budgetMs };

            // Write-once, first-latch-wins. CompareExchange succeeds ONLY when
            // the slot is still null, so a later call for the same pair can
            // never clobber the first.
            if (Interlocked.CompareExchange(ref this._slots[this.SlotIndex(source, target)], entry, null) == null)
            {
                // First latch won: flip IsClean for the rest of the session.
                this._isClean = false;
                // Invoked on the calling thread, once per newly latched pair. One Poison call can
                // fire it several times, once for each target it wins.
                _onLatched?.Invoke(source, target);
            }
            // else: already poisoned for this pair — no-op.
        }
    }

    /// <summary>
    /// The derived value for <paramref name="target"/>: for every source latched on it, its budget
    /// times the stage effect of the minutes since that latch, summed and capped at the target's
    /// <see cref="PoisonBudget.MaxTotal"/> times <see cref="PoisonBudget.EscalationCap"/>. Zero
    /// while the store is clean.
    /// </summary>
    public double Read(PoisonTarget target)
    {
        if (this._isClean)
        {
            return 0d;
        }

        DateTimeOffset now = this._timing.GetNowUtc();
        double total = 0d;
        for (int s = 0; s < PoisonStore.SourceCount; s++)
        {
            PoisonEntry? entry = Volatile.Read(ref this._slots[this.SlotIndex((PoisonSource)s, target)]);
            if (entry is null)
            {
                continue;
            }

            double elapsed = (now - entry.PoisonedAt).TotalMinutes;
            total += entry.BudgetMs * this.StageEffect(elapsed);
        }

        return Math.Min(total, PoisonBudget.MaxTotal(target) * PoisonBudget.EscalationCap);
    }

    /// <summary>
    /// Maps elapsed-since-poisoned time to an effect level along the stage
    /// curve: nothing before the first sampled boundary, then linear ramps
    /// 0 → 0.3, 0.3 → 1 and 1 → 3 across the following stages, and finally
    /// 3 plus 0.1 per further unit, capped at 5.
    /// </summary>
    private double StageEffect(double elapsed)
    {
        // Elapsed time below the first boundary, including negative values, has no effect.
        if (elapsed < this._slowedStart)
        {
            return 0d;
        }

        if (elapsed < this._heavyStart)
        {
            // t runs 0 to 1 across the stage. For example, with boundaries 19 and 27, elapsed 23
            // gives t = 0.5 and an effect of 0.15.
            double t = (elapsed - this._slowedStart) / (this._heavyStart - this._slowedStart);
            return PoisonStore.Lerp(0.0, 0.3, t);
        }

        if (elapsed < this._wedgeStart)
        {
            double t = (elapsed - this._heavyStart) / (this._wedgeStart - this._heavyStart);
            return PoisonStore.Lerp(0.3, 1.0, t);
        }

        if (elapsed < this._capRampStart)
        {
            double t = (elapsed - this._wedgeStart) / (this._capRampStart - this._wedgeStart);
            return PoisonStore.Lerp(1.0, 3.0, t);
        }

        // Past the last boundary the effect rises from 3 by 0.1 per unit and reaches the cap of 5
        // after 20 further units.
        double overshoot = elapsed - this._capRampStart;
        return Math.Min(5.0, 3.0 + (overshoot * 0.1));
    }

    /// <summary>Linear interpolation between two effect levels by <paramref name="progress"/> in [0, 1].</summary>
    private static double Lerp(double from, double to, double progress)
    {
        // The clamp keeps rounding at a stage edge from pushing the result outside the from-to
        // range.
        double clamped = Math.Clamp(progress, 0.0, 1.0);

        return from + ((to - from) * clamped);
    }

    /// <summary>One latched poison slot. Immutable after the first <see cref="Poison"/> win.</summary>
    private sealed class PoisonEntry
    {
        /// <summary>UTC timestamp of the first latch (for this target).</summary>
        public required DateTimeOffset PoisonedAt { get; init; }

        /// <summary>The poison budget the first latch assigned to this target.</summary>
        public required double BudgetMs { get; init; }
    }
}
