using System;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// One command being carried out on a device
/// </summary>
public interface IDinPixieOperation
{
    /// <summary>
    /// The opcode the operation was started with.
    /// </summary>
    byte Kind { get; }

    bool IsAccepted { get; }
    /// <summary>
    /// Once the link is lost, the outcome may stay unknown.
    /// </summary>
    bool IsLinkLost { get; }
    bool IsFinished { get; }

    /// <summary>Accumulated feedback payload, raised with ProgressChanged when more arrives</summary>
    ReadOnlyMemory<byte> Progress { get; }

    /// <summary>The operation's outcome</summary>
    Task<DinPixieOperationResult> Completion { get; }

    event EventHandler? ProgressChanged;
    /// <summary>
    /// Raised when the link drops in the middle of an operation.
    /// </summary>
    event EventHandler? BecameLinkLost;
}
