/*
 * Callback pair a component implements so it is told when a transition begins and when it ends.
 */
namespace RALBENOR.Merge.Contributors;

public interface ITransitionAware
{
    void OnTransitionBegin();
    void OnTransitionEnd();
}
