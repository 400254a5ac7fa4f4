using System;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.ViewModels.DinPixieV2;
using ReactiveUI;

namespace RALBENOR.Views.DinPixie;

/// <summary>Backups tab — focuses inline rename editors when they become visible and cancels renaming when they lose focus.</summary>
public partial class DinPixieV2BackupsView : UserControl
{
	private IDisposable? _renameEditorVisibilitySubscription;

	public DinPixieV2BackupsView()
	{
		InitializeComponent();
	}

	/// <summary>Subscribes to visibility changes so rename editors of this view get focus when shown.</summary>
	protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// IsVisibleProperty.Changed is a static stream that fires for every visual in the
		// application, so the handler must filter, and the subscription must be disposed on
		// detach.
		_renameEditorVisibilitySubscription = global::Avalonia.Visual.IsVisibleProperty.Changed.Subscribe(OnVisualIsVisibleChangedForRename);
	}

	private void OnRenameEditLostFocus(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
	{
		if (sender is RalbenorTextBox textBox && textBox.DataContext is DinPixieV2BackupRowViewModel row && row.IsRenaming)
		{
			// Execute only runs once subscribed; errors are deliberately ignored.
			row.CancelRenameCommand?.Execute().Subscribe(_ => { }, _ => { });
		}
	}

	/// <summary>Disposes the visibility subscription when the view leaves the visual tree.</summary>
	protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
	{
		_renameEditorVisibilitySubscription?.Dispose();
		_renameEditorVisibilitySubscription = null;
		base.OnDetachedFromVisualTree(e);
	}

	private void OnVisualIsVisibleChangedForRename(global::Avalonia.AvaloniaPropertyChangedEventArgs<bool> args)
	{
		if (args.Sender is not RalbenorTextBox textBox || !textBox.Classes.Contains("rename"))
		{
			return;
		}

		// Every attached instance of this view receives the same global events; the ancestor check
		// keeps each view from focusing another view's editors.
		if (!args.NewValue.GetValueOrDefault() || textBox.FindAncestorOfType<DinPixieV2BackupsView>() != this)
		{
			return;
		}

		// Posted so focus runs after the current visibility change has been processed.
		global::Avalonia.Threading.Dispatcher.UIThread.Post(() => textBox.FocusSubjectAllText());
	}
}
