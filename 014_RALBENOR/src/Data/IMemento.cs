namespace RALBENOR.Data;

/// <summary>
/// An object whose whole state can be taken as a value and put back (undo, save and restore).
/// </summary>
public interface IMemento<T>
{
    T CreateMemento();
    void SetMemento(T memento);
}
