/*
 * Pairs a manufacturer name with an observable collection of fixture presenters. The constructor
 * stores the given collection itself, so later changes to it show through.
 */
using System.Collections.ObjectModel;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Models;

public sealed class FavouriteManufacturerGroup
{
    public FavouriteManufacturerGroup(
        string manufacturerName,
        ObservableCollection<FixturePresenter> fixtures)
    {
        this.ManufacturerName = manufacturerName;
        this.Fixtures = fixtures;
    }

    public string ManufacturerName { get; }

    public ObservableCollection<FixturePresenter> Fixtures { get; }
}
