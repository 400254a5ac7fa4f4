using Avalonia.Input;

namespace RALBENOR.ViewModels.Show;

/// <summary>A press on a fixture tile's header: which fixture, with which modifier keys held.</summary>
public readonly record struct FixtureClick(Guid Fixture, KeyModifiers Modifiers);
