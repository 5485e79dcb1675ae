/*
 * Code-behind for a tab that gives a visibility tracker the main view model's telemetry tab view
 * when constructed, and copies a clicked row's text to the system clipboard.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

public partial class TelemetryTab : UserControl
{
	public TelemetryTab()
	{
		this.InitializeComponent();
		TabVisibilityTracker.Track(this, dc => (dc as MainViewModel)?.TelemetryTabView);
	}

	private async void OnCopyValueClick(object? sender, RoutedEventArgs e)
	{
		// The clicked control's DataContext must be a row view model; otherwise the click does
		// nothing.
		if (sender is Control ctrl &&
			ctrl.DataContext is TelemetryRowViewModel vm)
		{
			var topLevel = TopLevel.GetTopLevel(this);
			var clipboard = topLevel?.Clipboard;
			if (clipboard is not null)
			{
				// Errors are swallowed here because this handler is async void, so an exception
				// would otherwise escape onto the UI thread.
				try
				{
					await clipboard.SetTextAsync(vm.CopyText);
				}
				catch (Exception)
				{
					// Clipboard unavailable (e.g. no X session)
				}
			}
		}
	}
}
