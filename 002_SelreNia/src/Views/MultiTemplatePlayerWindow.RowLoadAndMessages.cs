using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class MultiTemplatePlayerWindow : Window
{
    // ── Row UI ────────────────────────────────────────────────────────────────
    private async Task<string?> LoadRowAsync(RowUi row, DataSourceConfig config)
    {
        // Failures never propagate: null means the data source loaded, otherwise the text is ready
        // to show the user.
        try { await row.Instance.LoadDataSourceAsync(config); return null; }
        catch (Exception ex) { return "Data source error: " + ex.Message; }
    }

    /// <summary>
    /// Being async void, this returns to the caller as soon as the dialog opens, not when it
    /// closes.
    /// </summary>
    private async void ShowInfo(string title, string message)
    {
        var win = new Window
        {
            Title = title, Width = 360, Height = 140,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#FF1E1E2E")),
            Content = new TextBlock { Text = message, Foreground = Brushes.White, Margin = new Thickness(16), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
        };
        await win.ShowDialog(this);
    }

    /// <summary>
    /// The same modal box as ShowInfo, with the message first. An error raised while the session
    /// is restored, before the window is shown, waits for the window to open.
    /// </summary>
    private void ShowError(string message, string title)
    {
        if (IsVisible) ShowInfo(title, message);
        else Opened += (_, _) => ShowInfo(title, message);
    }
}
