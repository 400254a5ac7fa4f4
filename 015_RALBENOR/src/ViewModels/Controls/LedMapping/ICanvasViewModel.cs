/*
 * LED mapping canvas contract marked ShowScoped, saved and restored as a CanvasState memento, and
 * disposable. It holds identity, order, naming state, grid size and selected content.
 * IsFixtureVisible checks a single fixture ID and GetMappedFixtureIds returns a set of IDs. Scene
 * parameters are stored per content name for a later restore.
 */
using System.Collections.Generic;
using RALBENOR.Data;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;

namespace RALBENOR.ViewModels.Controls.LedMapping;

[ShowScoped]
public interface ICanvasViewModel : IMemento<CanvasState>, IDisposable
{
    Guid Id { get; }
    string Name { get; set; }
    int Order { get; set; }
    bool IsActive { get; set; }
    bool IsRenaming { get; set; }
    string EditingName { get; set; }

    double LedSquareSize { get; set; }
    uint GridColumns { get; set; }
    uint GridRows { get; set; }

    string SelectedContentName { get; set; }
    string RenderCanvasId { get; set; }
    ISceneDescription SelectedScene { get; set; }
    bool IsPaused { get; set; }
    double PreviewOpacity { get; set; }

    bool IsFixtureVisible(Guid fixtureInstanceId);
    IEnumerable<Guid> GetMappedFixtureIds();
    void SaveContentParameters(string contentName, IEnumerable<LedMappingSceneParameterState> parameters);
    CanvasContentState RestoreContentParameters(string contentName);
}
