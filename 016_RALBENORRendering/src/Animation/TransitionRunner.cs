using RALBENOR.Utils;

namespace RALBENOR.Rendering.Animation;

/// <summary>
/// Owns at most one active <see cref="TransitionPlan"/> and ticks it to completion. Simplest
/// possible single-slot implementation — no cancellation/interruption API; a caller that needs
/// to abort one mid-flight can simply <see cref="Install"/> a new plan over it, which replaces
/// whatever was active and immediately runs the replaced plan's
/// <see cref="TransitionPlan.OnComplete"/>.
/// </summary>
public sealed class TransitionRunner
{
    private TransitionPlan? _active;

    public bool IsActive => _active != null;

    public void Install(TransitionPlan plan)
    {
        var previous = _active;
        // The new plan is active before the old callback runs, so that callback sees it. A
        // callback that calls Install in turn replaces the new plan.
        _active = plan;
        if (previous != null)
        {
            ClaudeDebugLog.Write("TransitionRunner.Install.superseded");
        }

        // A plan replaced before it finished still runs its completion callback now, so a
        // caller's completion work is never skipped when a plan is cancelled early.
        previous?.OnComplete?.Invoke();
    }

    public void Tick(double dt)
    {
        if (_active == null)
        {
            return;
        }

        _active.Tick(dt);

        if (_active.IsComplete)
        {
            var completed = _active;
            // Cleared before the callback, so a callback that installs a follow-up plan leaves
            // that plan active.
            _active = null;
            ClaudeDebugLog.Write("TransitionRunner.Install.completed");
            completed.OnComplete?.Invoke();
        }
    }
}
