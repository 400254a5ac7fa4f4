/*
 * Lets a caller hand over its per-frame callback through Attach and withdraw it through Detach.
 */
namespace RALBENOR.Merge.Service;

public interface IFrameDriver
{
    void Attach(Action runFrame);
    void Detach();
}
