namespace RALBENOR.Services.LedMapping;

/// <summary>
/// Pushed on <see cref="CanvasFixtureProjection.Changed"/> when a pass rebuilt or removed canvas
/// arrays, regenerated the editor array, or re-applied the selection. Consumers refresh exactly
/// the canvases listed rather than polling.
///
/// `EditorRebuilt` marks a regenerated editor array. `SelectionOnly` is the selection path:
/// nothing structural changed, only the selection flags were re-applied.
/// </summary>
public sealed record ProjectionChange(
    IReadOnlyCollection<Guid> RebuiltCanvasIds,
    IReadOnlyCollection<Guid> RemovedCanvasIds,
    bool EditorRebuilt,
    bool SelectionOnly);
