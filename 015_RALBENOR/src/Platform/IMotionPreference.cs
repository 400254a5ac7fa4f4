namespace RALBENOR.Platform;

/// <summary>
/// Exposes the platform's reduced-motion accessibility preference in a framework-agnostic way.
/// </summary>
public interface IMotionPreference
{
    /// <summary>
    /// Gets a value indicating whether the user requests reduced motion.
    /// </summary>
    bool ReduceMotion { get; }
}
