/*
 * Switches the player between a row list and a card grid, with an optional compact card mode, and
 * saves the choice. Both toggle handlers pass through SetGridView, which stores the mode in
 * fields, restyles the labels, swaps which panel is visible and rebuilds every row's visual and
 * button states.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using SelreNia.Controls;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class MultiTemplatePlayerWindow : Window
{
    private Panel ActiveRowPanel => _gridView ? CardList : RowList;
    private void OnToggleViewMode(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // The handler receives every property change on the toggle, so anything other than
        // IsChecked is ignored.
        if (e.Property != CustomToggle.IsCheckedProperty) return;
        SetGridView(ToggleViewMode.IsChecked, _gridCompact);
        // Settings are loaded fresh and saved each time, so only this one value changes.
        var settings = AppSettings.Load();
        settings.MultiPlayerGridView = _gridView;
        settings.Save();
    }

    private void OnToggleCompactCards(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != CustomToggle.IsCheckedProperty) return;
        SetGridView(_gridView, ToggleCompactCards.IsChecked);
        var settings = AppSettings.Load();
        settings.MultiPlayerGridCompact = _gridCompact;
        settings.Save();
    }

    private void SetGridView(bool on, bool compact)
    {
        _gridView = on;
        _gridCompact = compact;

        LblGridView.FontWeight = on ? FontWeight.Bold : FontWeight.Normal;
        LblListView.FontWeight = on ? FontWeight.Normal : FontWeight.Bold;

        // Compact mode only applies to cards, so its switch is disabled and dimmed in list mode.
        CompactSwitch.IsEnabled = on;
        CompactSwitch.Opacity = on ? 1.0 : 0.45;
        LblCompactCards.FontWeight = on && compact ? FontWeight.Bold : FontWeight.Normal;

        RowList.IsVisible = !on;
        CardList.IsVisible = on;
        // Both panels are cleared before the rows are rebuilt.
        RowList.Children.Clear();
        CardList.Children.Clear();
        foreach (var ui in _rows)
        {
            BuildRowVisual(ui);
            // A row with no data source shows an empty name.
            ui.ExcelName.Text = ui.Instance.DataSource?.DisplayName ?? "";
            UpdateRowIndicator(ui);
            UpdatePlayButton(ui);
            UpdateClockButton(ui);
            UpdateClockButtonsEnabled(ui);
        }
        UpdatePreviewRowHighlight();
    }
}
