using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelreNia.Controls;
using SelreNia.Models;
using SelreNia.Services;
using System.Net.NetworkInformation;
using System.Text.Json;
using ValsaRo.Licensing;

namespace SelreNia.Views;

public partial class MainWindow : Window
{
  private void RefreshPreview()
  {
    // Update background preset display (colour or checkerboard for transparency)
    var bgPreset = BackgroundPresets.Presets[_bgColorIndex];
    if (bgPreset.IsTransparent)
    {
      PreviewBackground.Background = CreateCheckerBrush();
    }
    else
    {
      PreviewBackground.Background = new SolidColorBrush(_backgroundColor);
    }

    // In multi mode this canvas is not rendered here. The live preview below is refreshed in both
    // modes.
    if (!_multiMode)
      CompositionRenderer.Render(PreviewCanvas, _elements, _showElements, false, false);

    RefreshLivePreview();
  }

  /// <summary>
  /// Mode 1 live preview (bottom panel). The host canvas is cleared whenever
  /// the source list identity changes (e.g. import / template load).
  /// </summary>
  private void RefreshLivePreview()
  {
    var source = _elements;
    // Compares list identity, not contents, so edits to the same list keep the existing canvas
    // children.
    if (!ReferenceEquals(source, _livePreviewLastSrc))
    {
      LivePreviewCanvas.Children.Clear();
      _livePreviewLastSrc = source;
    }

    var bgPreset = BackgroundPresets.Presets[_bgColorIndex];
    LivePreviewBackground.Background = bgPreset.IsTransparent
      ? CreateCheckerBrush()
      : new SolidColorBrush(_backgroundColor);

    CompositionRenderer.Render(LivePreviewCanvas, source, true, true, false);
  }

  /// <summary>
  /// Builds a 20×20 px tile of four 10 px squares, with #AAAAAA at (0,0) and (10,10) and #BBBBBB at
  /// (10,0) and (0,10). The absolute source and destination rects make it repeat every 20 px
  /// whatever size the target is.
  /// </summary>
  internal static VisualBrush CreateCheckerBrush()
  {
    var size1 = 10;
    var rect1 = new Rectangle { Width = size1, Height = size1, Fill = new SolidColorBrush(Color.Parse("#FFAAAAAA")) };
    var rect2 = new Rectangle { Width = size1, Height = size1, Fill = new SolidColorBrush(Color.Parse("#FFAAAAAA")) };
    Canvas.SetLeft(rect2, size1);
    Canvas.SetTop(rect2, size1);
    var rect3 = new Rectangle { Width = size1, Height = size1, Fill = new SolidColorBrush(Color.Parse("#FFBBBBBB")) };
    Canvas.SetLeft(rect3, size1);
    var rect4 = new Rectangle { Width = size1, Height = size1, Fill = new SolidColorBrush(Color.Parse("#FFBBBBBB")) };
    Canvas.SetTop(rect4, size1);

    var pattern = new Canvas { Width = size1 * 2, Height = size1 * 2 };
    pattern.Children.Add(rect1);
    pattern.Children.Add(rect2);
    pattern.Children.Add(rect3);
    pattern.Children.Add(rect4);

    return new VisualBrush
    {
      TileMode = TileMode.Tile,
      SourceRect = new RelativeRect(0, 0, size1 * 2, size1 * 2, RelativeUnit.Absolute),
      DestinationRect = new RelativeRect(0, 0, size1 * 2, size1 * 2, RelativeUnit.Absolute),
      Visual = pattern,
    };
  }

  // ── Window lifecycle ──────────────────────────────────────────────────────

  private static readonly DateTime ExpiryDate = new(2090, 7, 30);

  // The update server. SELRENIA_UPDATE_URL points it elsewhere for runs (the stand-in in stubs/UpdateServer).
  private static readonly string UpdateUrl = Environment.GetEnvironmentVariable("SELRENIA_UPDATE_URL") ?? "https://updates.example";

  /// <summary>
  /// Past ExpiryDate the user is told and the program quits. Environment.Exit rather than Close:
  /// closing saves the settings, and this runs before the saved ones are restored.
  /// </summary>
  private async Task CheckExpiryAndQuitIfNeededAsync()
  {
    if (DateTime.Today <= ExpiryDate) return;
    await new UpdateForm($"This version expired on {ExpiryDate:yyyy-MM-dd}.\n\nPlease install the latest version.",
      "https://updates.example").ShowDialog(this);
    Environment.Exit(0);
  }

  /// <summary>The newest published version (the update server's version.txt), null on any failure.</summary>
  private static async Task<Version?> GetLatestVersionAsync()
  {
    try
    {
      using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
      var text = await http.GetStringAsync(UpdateUrl.TrimEnd('/') + "/version.txt");
      return Version.TryParse(text.Trim(), out var v) ? v : null;
    }
    catch
    {
      return null;
    }
  }

  /// <summary>Writes a failure to the error log (for windows that have no log of their own).</summary>
  public static void LogError(string context, Exception ex) => CrashGuard.Log(context, ex);

  private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
  {
    // Set before anything is stopped, and the clock handler is detached so no run-state change
    // reacts during teardown.
    _isShuttingDown = true;
    ClockElement.RunStateChanged -= OnAnyClockRunStateChanged;
    // Each stop is caught on its own so that a failing output cannot prevent the settings from
    // being saved.
    try { StopBlackMagic(); }       catch (Exception) { /* best-effort */ }
    try { StopCombined4K(); }       catch (Exception) { /* best-effort */ }

    GatherSettings().Save();
    _slideShow.Dispose();
    await _webServer.StopAsync();
    _excelReader.Dispose();
  }

  private bool IsStaleBmSlideImage(Image img)
  {
    // Slide images are marked by ZIndex 9999. Any such image other than the current one is left
    // over.
    return img.ZIndex == 9999 && !ReferenceEquals(img, _bmSlideImage);
  }

  private void OnLicenseCheckTimerTick(object? sender, EventArgs e) => RunBackgroundLicenseCheck();

  // ── Web-server event handlers ────────────────────────────────────────────
  private void OnWebServerCbAdapterSelectionChanged(object? sender, SelectionChangedEventArgs e) => RestartWebServer();
  private void OnWebServerTxtPortLostFocus(object? sender, FocusChangedEventArgs e) => RestartWebServer();

  // ── Slideshow helpers ──────────────────────────────────────────────────────

  private void UpdateSlideStatus(string s)
  {
    Dispatcher.UIThread.Post(() => TxtSlidesStatus.Text = s);
  }

  private void StopSlidePlayback()
  {
    // Posted because this can be called off the UI thread. All control and output updates below
    // run on it.
    Dispatcher.UIThread.Post(() =>
    {
      BtnSlidePlay.Content    = "Play slideshow";
      BtnSlidePlay.Background = new SolidColorBrush(Color.Parse("#FF2D9F3F"));

      // Fade the slide out unless a stop is already in progress, in which
      // case it is cleared straight away.
      if (!_slideStopInProgress)
        _outputWindow?.FadeOutSlideAsync(SlideshowKeyFadeOutDurationMs);
      else
        _outputWindow?.ClearSlide();
      // Mirror the fade-out on the BM key.
      if (!_slideStopInProgress)
        _ = BmSlideKeyFadeOutAsync(SlideshowKeyFadeOutDurationMs);
      else
        BmClearSlide();

      // Clear the slide in the web viewer with a fade and push the new state.
      _webServer.ClearSlideWithFade(1000);
      _webServer.NotifyClients(false);

      // Cleared so a later start does not run a key fade-in left over from this playback.
      _slideKeyFadeInPending = false;

      if (_keyWindow is not null && !_slideStopInProgress)
        _keyWindow.FadeWhiteAsync(false, SlideshowKeyFadeOutDurationMs);
    });
  }

  /// <summary>
  /// Blocks the calling thread until the UI thread has read the values. While the slide settings
  /// window is open, its items and loop flag take precedence over the stored ones.
  /// </summary>
  private (List<SlideShowItem> items, bool loop) SlideRequestItems()
  {
    return Dispatcher.UIThread.InvokeAsync<(List<SlideShowItem>, bool)>(() =>
      _slideSettingsWindow == null
        ? (_slideItems, _slideLoop)
        : (_slideSettingsWindow.ResultItems, _slideSettingsWindow.Loop)).GetAwaiter().GetResult();
  }

  private IReadOnlyList<InspectTemplate> SlideRequestInspectSnapshot()
  {
    return Dispatcher.UIThread.Invoke(BuildInspectSnapshot);
  }

  private IReadOnlyList<string> SlideRequestScoreboardGroupNames()
  {
    return Dispatcher.UIThread.Invoke(GetScoreboardGroupNames);
  }

  private async Task<(bool ok, string message)> ExecuteWebCommandAsync(
      string template, string module, string action, string value)
  {
    // Web commands arrive on server threads and are run on the UI thread because they act on
    // window state.
    return await Dispatcher.UIThread.InvokeAsync(()
        => ExecuteControl(template, module, action, value)).GetTask();
  }
}
