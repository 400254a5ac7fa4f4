/*
 * Shows a feedback window that closes itself once its view model reports a submit or cancel, and
 * focuses the description box when opened.
 */
using System;
using System.ComponentModel;

using Avalonia.Controls;

using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Dialogs;

public partial class FeedbackDialog : Window
{
    public FeedbackDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Opened += OnOpened;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        FeedbackDialogViewModel? dialogViewModel = DataContext as FeedbackDialogViewModel;

        if (dialogViewModel is not null)
        {
            // Subscribes only when the new DataContext is a FeedbackDialogViewModel; other objects
            // are ignored.
            dialogViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not FeedbackDialogViewModel dialogViewModel)
            return;

        // Both the property name and its current value are checked, so resetting a flag to false
        // does not close the window.
        if ((e.PropertyName == nameof(FeedbackDialogViewModel.WasSubmitted) && dialogViewModel.WasSubmitted) ||
            (e.PropertyName == nameof(FeedbackDialogViewModel.WasCancelled) && dialogViewModel.WasCancelled))
        {
            Close();
        }
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        RalbenorTextBox? descriptionTextBox = this.FindControl<RalbenorTextBox>("DescriptionTextBox");
        // If no control with that name is found, focus is skipped.
        descriptionTextBox?.Focus();
    }
}
