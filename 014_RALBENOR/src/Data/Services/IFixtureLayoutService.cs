/*
 * Publishes fixture rows that are updated from the viewport width and a hide-LED-mapped flag.
 * IsHidden queries the hidden state of one fixture.
 */
using System;
using System.Collections.ObjectModel;
using DynamicData.Binding;

namespace RALBENOR.Data.Services;

public interface IFixtureLayoutService : IDisposable
{
    ReadOnlyObservableCollection<IFixtureRowViewModel> Rows { get; }
    void UpdateViewportWidth(double width);
    void UpdateHideLedMapped(bool hide);
    bool IsHidden(Guid fixtureId);
}
