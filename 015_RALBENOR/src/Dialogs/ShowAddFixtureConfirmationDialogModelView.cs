/*
 * Reactive view model for the confirmation prompt shown before adding lights. It holds a fixed
 * title and a message built from the manufacturer, fixture and mode names. It also holds a
 * favourites choice and an instance count that starts at 1, with an upper limit passed in. The
 * ReactiveUI setters raise change notifications only when the new value differs.
 */
using RALBENOR.Dialogs;
using ReactiveUI;

namespace RALBENOR.Dialogs;

public class ShowAddFixtureConfirmationDialogModelView : ReactiveObject
{
    public ShowAddFixtureConfirmationDialogModelView(string manufacturerName, string fixtureName, string modeName, bool isFavourite, int maxInstances)
    {
        Title = "ADD LIGHTS";
        Message = $"{manufacturerName} {fixtureName} {modeName}?";
        AddToFavourites = isFavourite;
        // Starts at one instance; nothing here clamps it to MaxInstances.
        Value = 1;
        MaxInstances = maxInstances;
    }

    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public string Message
    {
        get => _message;
        set => this.RaiseAndSetIfChanged(ref _message, value);
    }
    public int Value
    {
        get => _value;
        set => this.RaiseAndSetIfChanged(ref _value, value);
    }

    public bool AddToFavourites
    {
        get => _addToFavourites;
        set => this.RaiseAndSetIfChanged(ref _addToFavourites, value);
    }

    public int MaxInstances 
    {
        get => _maxInstances;
        // Unlike the other properties, this setter raises no change notification, so bound views
        // are not told when it changes after construction.
        set => _maxInstances = value;
    }

    private string _title;
    private string _message;
    private int _value;
    private bool _addToFavourites;
    private int _maxInstances;
}
