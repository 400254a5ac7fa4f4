/*
 * Fixture browser contract that exposes SourceNodes as an IEnumerable and Nodes as a read-only
 * observable collection. ApplyFilter takes a filter string, and HasNoSearchResults is a read-only
 * flag.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.ViewModels.Models;

public interface IFixtureBrowserViewModel : INotifyPropertyChanged
{
    string ModeName { get; }
    string SearchTitle { get; }
    string SearchToolTip { get; }
    IEnumerable<Node> SourceNodes { get; }
    ReadOnlyObservableCollection<Node> Nodes { get; }
    bool HasNoSearchResults { get; }

    void ApplyFilter(string filter);
}
