/*
 * Builds the telemetry tab's visual pieces in code rather than markup: each IMU comparison row is
 * a grid with a label bound to the row item's Label and three right-aligned value cells bound to
 * Imu0Text, Imu1Text and DifferenceText. The second-IMU and difference cells show only when the
 * enclosing list's view model reports a second IMU. Sizes and colours are taken from dynamic
 * resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Fenbetix.Controls;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

public partial class TelemetryTab : UserControl
{
	// Row of the IMU comparison list: a key followed by up to three value columns.
	private static Control BuildImuCompareRow()
	{
		// The star column absorbs leftover width, so the Auto value columns stay at their
		// resource-set widths.
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };

		// Long labels get an ellipsis instead of pushing the value columns out of line.
		var key = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
		Grid.SetColumn(key, 0);
		key.Bind(TextBlock.TextProperty, new Binding("Label"));
		key.Classes.Add("key");
		grid.Children.Add(key);

		grid.Children.Add(CreateImuCell(1, "Imu0Text", onlyWithSecondaryImu: false, secondaryText: false));
		grid.Children.Add(CreateImuCell(2, "Imu1Text", onlyWithSecondaryImu: true, secondaryText: false));
		grid.Children.Add(CreateImuCell(3, "DifferenceText", onlyWithSecondaryImu: true, secondaryText: true));

		var row = new Border { Child = grid };
		row.Classes.Add("kvRow");
		return row;
	}

	private static TextBlock CreateImuCell(int column, string path, bool onlyWithSecondaryImu, bool secondaryText)
	{
		var cell = new TextBlock();
		Grid.SetColumn(cell, column);
		cell.Bind(TextBlock.TextProperty, new Binding(path));
		cell.Classes.Add("value");
		cell.Classes.Add("imuCell");
		cell.TextAlignment = TextAlignment.Right;
		if (secondaryText)
			cell.Bind(TextBlock.ForegroundProperty, cell.GetResourceObservable("TextSecondaryBrush"));
		// Giving every row the same resource width keeps the value columns aligned down the list.
		cell.Bind(Layoutable.WidthProperty, cell.GetResourceObservable("WidthImuCompareColumn"));
		if (onlyWithSecondaryImu)
		{
			// The cell's own DataContext is the row item, so this binding climbs to the nearest
			// ItemsControl to read HasImu1 from that control's DataContext.
			cell.Bind(Visual.IsVisibleProperty, new Binding("DataContext.ImuComparison.HasImu1")
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
			});
		}
		return cell;
	}

	// Items panel that flows the telemetry cards into up to four columns.
	private static Panel BuildTelemetryCardsPanel()
	{
		var panel = new ResponsiveColumnsPanel();
		panel.Bind(ResponsiveColumnsPanel.MinItemWidthProperty, panel.GetResourceObservable("MinWidthTelemetryCard"));
		// Four is a hard cap; fewer columns appear when MinWidthTelemetryCard does not fit.
		panel.SetValue(ResponsiveColumnsPanel.MaxColumnsProperty, 4);
		panel.Bind(ResponsiveColumnsPanel.SpacingProperty, panel.GetResourceObservable("GapMedium"));
		return panel;
	}
}
