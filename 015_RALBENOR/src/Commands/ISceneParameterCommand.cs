using RALBENOR.Commands.Core;

namespace RALBENOR.Commands;

/// <summary>
/// An undo step that changes an LED-mapping scene parameter; the LED mapping page drops these
/// from the history when the scene they belong to goes away.
/// </summary>
public interface ISceneParameterCommand : IUndoableCommand
{
}
