/*
 * Replaces the content state whose name matches ContentName on one canvas, or appends NewContent
 * when no name matches. The update runs through WithUpdatedCanvas, and the canvas is the only key
 * reported as touched.
 */
using RALBENOR.Data;
using RALBENOR.Data.Enums;

using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>Sets a parameters panel content state on a canvas.</summary>
public sealed record SetCanvasContentParameters(
    Guid CanvasId,
    string ContentName,
    CanvasContentState NewContent)
    : IPerformanceShowMutation
{
    /// <inheritdoc />
    public string Description => "Save canvas content parameters";

    /// <inheritdoc />
    public IEnumerable<AttributeKey> Touches
    {
        get
        {
            yield return new AttributeKey(CanvasId, AttributeKind.LedCanvas);
        }
    }

    /// <inheritdoc />
    public ShowState Apply(ShowState state) =>
        state.WithUpdatedCanvas(CanvasId, canvas =>
        {
            var contentStates = canvas.ContentStates.ToList();
            // FindIndex gives -1 when no name matches. Only the first match is replaced, so any
            // later entries with the same name stay.
            var index = contentStates.FindIndex(c => c.Name == ContentName);
            if (index >= 0)
            {
                // The replacement's own Name is not compared with ContentName.
                contentStates[index] = NewContent;
            }
            else
            {
                contentStates.Add(NewContent);
            }

            // ToList made a separate list, so the original canvas's list is left unchanged.
            return canvas with
            {
                ContentStates = new(contentStates)
            };
        });
}
