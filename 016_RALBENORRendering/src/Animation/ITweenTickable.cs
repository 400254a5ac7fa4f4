/*
 * Contract for anything advanced by elapsed time that reports its completion and progress.
 */
namespace RALBENOR.Rendering.Animation;

public interface ITweenTickable
{
    void Tick(double dt);
    bool IsComplete { get; }
    double Progress { get; }
}
