/*
 * Handles the main window's slideshow, data-source, server-URL, template-editor and error-dialog
 * events. Stopping a slideshow waits out any running transition, then fades the key window, the
 * fill canvas and the output window in parallel before stopping `_slideShow`. Starting one clears
 * every canvas and sets the three fade-in pending flags before `_slideShow.Start`.
 * `_slideStopInProgress` is shared between clicks so that only one stop runs at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class MainWindow : Window
{
    private sealed class LayerTag
    {
        public int LayerId;
    }

    // ── Slideshow fading ──────────────────────────────────────────────────────

    private async Task BmSlideKeyFadeOutAsync(int durationMs)
    {
        // The pending flag is cleared before any early return, so it is reset even when the canvas
        // or slide image is missing.
        _bmSlideKeyFadeInPending = false;
        if (_bmFillCanvas == null || _bmSlideImage == null)
            return;

        // Other images at the slide's ZIndex are removed, leaving only the current slide to fade.
        // `ToList` materialises the query before items are removed from the collection it
        // enumerates.
        var stale = _bmFillCanvas.Children.OfType<Image>()
            .Where(i => i.ZIndex == 9999 && i != _bmSlideImage)
            .ToList();
        foreach (var img in stale)
            _bmFillCanvas.Children.Remove(img);

        _bmSlideFadeImage = null;
        // A local copy keeps the same image referenced across the await.
        var image = _bmSlideImage;
        image.Opacity = 1;
        try
        {
            await BmFadeAnim(1, 0, durationMs).RunAsync(image);
        }
        catch
        {
        }
        // Opacity is forced to 0 after the await, so the image ends hidden even if the animation
        // threw.
        image.Opacity = 0;
        BmClearSlide();
    }

    private async void BtnSlidePlay_Click(object? sender, RoutedEventArgs e)
    {
        if (_slideShow.IsPlaying)
        {
            // A click while a stop is already running returns at once instead of starting a second
            // stop.
            if (_slideStopInProgress)
                return;

            _slideStopInProgress = true;
            // This waits for the current transition to finish. For example, an end time 300 ms
            // ahead gives a 300 ms delay, while a past end time gives a negative span and no
            // delay.
            var remaining = _slideTransitionEndUtc - DateTime.UtcNow;
            if (remaining > TimeSpan.Zero)
                await Task.Delay(remaining);

            // Queued fade-ins are cancelled so they cannot fire while the outputs fade out.
            _slideKeyFadeInPending = false;
            _extSlideFadeInPending = false;
            // A missing window is replaced by a completed task, so `WhenAll` waits only on the
            // fades that exist.
            var keyFade = _keyWindow != null
                ? _keyWindow.FadeWhiteAsync(false, SlideshowKeyFadeOutDurationMs)
                : Task.CompletedTask;
            var bmFade = BmSlideKeyFadeOutAsync(SlideshowKeyFadeOutDurationMs);
            var outFade = _outputWindow != null
                ? _outputWindow.FadeOutSlideAsync(SlideshowKeyFadeOutDurationMs)
                : Task.CompletedTask;
            await Task.WhenAll(keyFade, bmFade, outFade);

            // The slideshow is stopped only after all three fades have completed.
            _slideShow.Stop();
            BtnSlidePlay.Content = "Play slideshow";
            BtnSlidePlay.Background = new SolidColorBrush(Color.Parse("#FF2D9F3F"));
            _slideStopInProgress = false;
            return;
        }

        if (_slideItems.Count == 0)
        {
            TxtSlidesStatus.Text = "Slide list is empty";
            return;
        }

        // Elements and title animations are shut off and every canvas is cleared, so slides start
        // on an empty output.
        _showElements = false;
        _webServer.ShowElements = false;
        _titleAnimEndUtc = DateTime.MinValue;
        CancelTitleAnimationLock();
        _multiPlayerWindow?.StopAllRows();
        UpdatePreviewBorder();
        UpdateTitlePlayButton();
        PreviewCanvas.Children.Clear();
        if (_outputWindow != null)
            _outputWindow.Canvas.Children.Clear();
        _keyWindow?.Canvas.Children.Clear();
        _bmFillCanvas?.Children.Clear();

        // In multi mode only the preview background is repainted, with a checker brush for
        // transparent presets. Otherwise preview and output are fully refreshed.
        if (_multiMode)
        {
            if (BackgroundPresets.Presets[_bgColorIndex].IsTransparent)
                PreviewBackground.Background = CreateCheckerBrush();
            else
                PreviewBackground.Background = new SolidColorBrush(_backgroundColor);
            _webServer.NotifyClients(false);
        }
        else
        {
            RefreshPreview();
            RefreshOutputWindow();
            _webServer.NotifyClients(false);
        }

        // The pending flags are set before `Start`, so the first slide is marked to fade in on
        // every output.
        _keyWindow?.SetWhite(false);
        _slideKeyFadeInPending = true;
        _bmSlideKeyFadeInPending = true;
        _extSlideFadeInPending = true;
        BtnSlidePlay.Content = "Stop slideshow";
        BtnSlidePlay.Background = new SolidColorBrush(Color.Parse("#FFD93025"));
        _slideShow.Start(_slideItems, _slideLoop);
    }

    // ── Data source ───────────────────────────────────────────────────────────

    private async Task LoadSavedDataSourceAsync(DataSourceConfig config)
    {
        try
        {
            // An unavailable source returns silently and leaves the label unchanged. Only an
            // exception sets "Not loaded".
            if (!await DataSourceReader.IsAvailableAsync(config))
                return;

            await _main.LoadDataSourceAsync(config);
            TxtExcelFile.Text = config.DisplayName;
            UpdateExcelRow();
        }
        catch
        {
            TxtExcelFile.Text = "Not loaded";
        }
    }

    // ── Server URL ────────────────────────────────────────────────────────────

    private async void TxtServerUrl_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var url = TxtServerUrl.Text;
        if (string.IsNullOrEmpty(url))
            return;

        // A Ctrl-click opens the URL through the shell, and a plain click copies it. The event is
        // marked handled even when `Clipboard` is null.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }
        else if (Clipboard != null)
        {
            await Clipboard.SetTextAsync(url);
        }

        e.Handled = true;
    }

    // ── Template editor ───────────────────────────────────────────────────────

    public async void OpenTemplateInEditor(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            ShowError("A template fájl nem található.");
            return;
        }

        // The first call creates the editor and loads the path synchronously. Later calls restore
        // and activate the existing window, then request the load asynchronously.
        if (_templateEditorWindow == null)
        {
            _templateEditorWindow = CreateAndWireTemplateEditor();
            _templateEditorWindow.LoadTemplateFromPath(path);
            _templateEditorWindow.Show();
            return;
        }

        if (_templateEditorWindow.WindowState == WindowState.Minimized)
            _templateEditorWindow.WindowState = WindowState.Normal;
        _templateEditorWindow.Activate();
        _templateEditorWindow.Focus();
        await _templateEditorWindow.RequestLoadTemplate(path);
    }

    // ── Error dialog ──────────────────────────────────────────────────────────

    private async void ShowError(string msg)
    {
        // The OK button is wired after construction because the lambda needs `dlg`, which cannot
        // be referenced inside its own initializer.
        var dlg = new Window
        {
            Title = "Error",
            Width = 400,
            Height = 150,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children =
                {
                    new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White },
                    new Button
                    {
                        Content = "OK",
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 10, 0, 0)
                    }
                }
            }
        };
        ((StackPanel)dlg.Content).Children.OfType<Button>().First().Click += (_, _) => dlg.Close();
        // The dialog is modal and owned by this window.
        await dlg.ShowDialog(this);
    }
}
