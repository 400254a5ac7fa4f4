/*
 * Wraps an ISelectionManager, switching it to the standard selection method on construction and
 * exposing it unchanged through SelectionManager. Disposing the adapter also disposes the wrapped
 * manager if that manager implements IDisposable.
 */
using System;
using RALBENOR.Data.Models.Selection;

namespace RALBENOR.Utils.Selection;

/// <summary>
/// Implementation of the adapter for <see cref="ISelectionManager"/>
/// </summary>
public sealed class LedMappingSelectionManagerAdapter : IDisposable
{
    private readonly ISelectionManager _selectionManager;

    /// <param name="selectionManager"><see cref="ISelectionManager"/></param>
    public LedMappingSelectionManagerAdapter(ISelectionManager selectionManager)
    {
        _selectionManager = selectionManager;
        _selectionManager.CurrentMethod = SelectionMethod.Standard;
    }

    public ISelectionManager SelectionManager => _selectionManager;

    /// <inheritdoc />
    public void Dispose()
    {
        if (_selectionManager is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }
}
