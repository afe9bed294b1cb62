using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SelreNia.Models;

namespace SelreNia.Services;

/// <summary>
/// Photo slideshow playback engine.
/// </summary>
public class SlideShowService : IDisposable
{
    private List<SlideShowItem> _items = [];
    private CancellationTokenSource? _cts;
    private bool _loop;
    private int _currentIndex;

    public bool IsPlaying { get; private set; }

    /// <summary>Fired for each new slide. Bitmap is decoded off the UI thread.</summary>
    public event Action<Bitmap, string, int>? SlideChanged;

    /// <summary>Fired when status changes (e.g. "Slide 1/5: SlideName.jpg").</summary>
    public event Action<string>? StatusChanged;

    /// <summary>Fired when playback ends or is stopped.</summary>
    public event Action? PlaybackEnded;

    /// <summary>
    /// Live sync hook: after each pass through the list, the service calls the provider and takes
    /// the new list+loop from the UI. Enables changing the playlist while playback runs:
    /// just rebuild the list in Setup - playback follows from the next pass. If null - static list from Start.
    /// </summary>
    public Func<(List<SlideShowItem> items, bool loop)>? RefreshSettings { get; set; }

    public void Start(List<SlideShowItem> items, bool loop)
    {
        Stop();
        // The list is copied so the caller can change theirs without touching the running pass.
        _items = new List<SlideShowItem>(items);
        _loop = loop;
        _currentIndex = 0;
        // An empty list starts nothing: IsPlaying stays false and PlaybackEnded is not raised.
        if (_items.Count == 0) { StatusChanged?.Invoke("Slide list is empty"); return; }

        IsPlaying = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Fire-and-forget; the loop reports its own end through posted events.
        _ = Task.Run(() => PlayLoop(ct), ct);
        StatusChanged?.Invoke($"Playing ({_items.Count} slides)");
    }

    public void Stop()
    {
        // The end events come from here, because a cancelled loop exits without posting
        // "Finished".
        if (!IsPlaying) return;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        IsPlaying = false;
        StatusChanged?.Invoke("Stopped");
        PlaybackEnded?.Invoke();
    }

    private static void DisposeBitmap(ref Bitmap? bmp)
    {
        try { bmp?.Dispose(); } catch { }
        bmp = null;
    }

    private async Task PlayLoop(CancellationToken ct)
    {
        Bitmap? newBmp = null;
        Bitmap? oldBmp = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                _currentIndex = 0;
                bool anyShown = false;
                while (_currentIndex < _items.Count)
                {
                    // Returning here skips the "Finished" post, but the finally still disposes the
                    // bitmaps.
                    if (ct.IsCancellationRequested) return;
                    try
                    {
                        var item = _items[_currentIndex];
                        if (!File.Exists(item.FilePath))
                        {
                            Dispatcher.UIThread.Post(() =>
                                StatusChanged?.Invoke($"Skip: {item.FileName} (not found)"));
                            // The continue still runs the finally below, so the index advances; a
                            // skipped slide costs no delay.
                            continue;
                        }

                        Bitmap bmp;
                        try
                        {
                            // decode off-thread - the UI thread gets a bitmap ready to compose
                            var bytes = await File.ReadAllBytesAsync(item.FilePath, ct);
                            // The file is read fully first, so no file handle stays open during
                            // decoding.
                            using var ms = new MemoryStream(bytes);
                            bmp = new Bitmap(ms);
                        }
                        catch
                        {
                            // A cancellation during the read is also caught here as a load error,
                            // and the check at the top of the loop then returns.
                            Dispatcher.UIThread.Post(() =>
                                StatusChanged?.Invoke($"Skip: {item.FileName} (load error)"));
                            continue;
                        }

                        var transition = item.Transition;
                        // Only "Fade" gets a 1000 ms fade; every other transition is a cut.
                        int fadeMs = transition == "Fade" ? 1000 : 0;
                        Dispatcher.UIThread.Post(() =>
                        {
                            SlideChanged?.Invoke(bmp, transition, fadeMs);
                            StatusChanged?.Invoke($"Slide {_currentIndex + 1}/{_items.Count}: {item.FileName}");
                        });

                        // dispose the old frame only after the new one has been shown for its duration
                        oldBmp = newBmp;
                        // The bitmap just posted stays referenced, so it is not disposed while on
                        // screen.
                        newBmp = bmp;
                        anyShown = true;

                        var durMs = (int )item.Duration.TotalMilliseconds;
                        // Durations under 100 ms, including zero and negative ones, fall back to
                        // one second.
                        if (durMs < 100) durMs = 1000;
                        // Cancellation throws here and ends through the OperationCanceledException
                        // catch, again without "Finished".
                        await Task.Delay(durMs, ct);

                        DisposeBitmap(ref oldBmp);
                    }
                    finally
                    {
                        // This runs on both the shown and the skipped paths.
                        if (!ct.IsCancellationRequested) _currentIndex++;
                    }
                }

                if (RefreshSettings != null)
                {
                    // This is called on the playback thread, not the UI thread; the result is
                    // copied, and its loop flag replaces the one from Start.
                    var (newItems, newLoop) = RefreshSettings();
                    _items = new List<SlideShowItem>(newItems);
                    _loop = newLoop;
                }
                // An empty refreshed list ends playback even when looping.
                if (!_loop || ct.IsCancellationRequested || _items.Count == 0) break;
                // A pass that showed nothing waits the fallback slide duration before the next one.
                if (!anyShown) await Task.Delay(1000, ct);
            }

            // IsPlaying and the events are updated on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                if (ct.IsCancellationRequested) return;
                IsPlaying = false;
                StatusChanged?.Invoke("Finished");
                PlaybackEnded?.Invoke();
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            CrashGuard.Log("SlideShow", ex);
            Dispatcher.UIThread.Post(() =>
            {
                IsPlaying = false;
                StatusChanged?.Invoke($"Error: {ex.Message}");
                PlaybackEnded?.Invoke();
            });
        }
        finally
        {
            // hold off disposing until the last frame has been composited,
            // otherwise on Stop() it crashes inside RenderBitmapImpl/DrawCore
            if (newBmp != null || oldBmp != null)
            {
                // The wait is not tied to the token, so it runs even after Stop, giving the
                // compositor 3 s to finish with the last frame.
                try { await Task.Delay(3000); } catch { }
                DisposeBitmap(ref oldBmp);
                DisposeBitmap(ref newBmp);
            }
        }
    }

    /// <summary>
    /// Dispose only stops playback; the loop's finally disposes the bitmaps later.
    /// </summary>
    public void Dispose() => Stop();
}
