/*
 * Shows a presentation output: CompositionRenderer draws template elements onto OutputCanvas, an
 * overlay image can cover the canvas with a straight frame, and slide images sit above both at
 * ZIndex 9999. Two fields track the slide layer: _slideImage is the current slide, and
 * _slideFadeImage is an incoming one that has not yet been promoted. After any render or clear,
 * the slide images are added back if they are no longer among the canvas children. ShowSlide picks
 * a background fade, a crossfade or a cut, and FadeOutSlideAsync fades the current slide out and
 * removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class OutputWindow : Window
{
    // Let last slide be committed to its target opacity before we remove the fading image.
    private const int HandoffDelayMs = 50;

    /// <summary>
    /// The slide on screen; each ShowSlide replaces it, and ClearSlide or FadeOutSlideAsync sets it
    /// to null.
    /// </summary>
    private Image? _slideImage;
    private Image? _slideFadeImage;

    public Canvas Canvas => OutputCanvas;

    public OutputWindow()
    {
        InitializeComponent();
    }

    public void SetBackground(Color color)
    {
        Background = new SolidColorBrush(color);
    }

    public void RenderElements(List<VisualElement> elements, bool scaleToOutput)
    {
        CompositionRenderer.Render(OutputCanvas, elements, scaleToOutput, false, false);
        // Keeps a slide that is showing on the canvas through a template redraw; the Contains
        // checks stop an image from being added twice.
        ReattachSlides();
    }

    public void ClearTemplates()
    {
        CompositionRenderer.Render(OutputCanvas,
            new List<VisualElement>(), false, false, true);
        ReattachSlides();
    }

    public void SetCanvasSize(int width, int height)
    {
        OutputCanvas.Width = width;
        OutputCanvas.Height = height;
        // The overlay is sized with the canvas so a straight frame covers the same area.
        StraightOverlay.Width = width;
        StraightOverlay.Height = height;
    }

    public void SetStraightFrame(Bitmap? bitmap)
    {
        StraightOverlay.Source = bitmap;
        // A null bitmap both clears and hides the overlay.
        StraightOverlay.IsVisible = bitmap != null;
        StraightOverlay.InvalidateVisual();
    }

    public void HideStraight()
    {
        StraightOverlay.Source = null;
        StraightOverlay.IsVisible = false;
    }

    private void ReattachSlides()
    {
        if (_slideImage != null && !OutputCanvas.Children.Contains(_slideImage))
            OutputCanvas.Children.Add(_slideImage);
        if (_slideFadeImage != null && !OutputCanvas.Children.Contains(_slideFadeImage))
            OutputCanvas.Children.Add(_slideFadeImage);
    }

    // ── Animation helpers ─────────────────────────────────────────────────────
    private static Animation FadeAnim(double from, double to, int durationMs) => new()
    {
        Duration = TimeSpan.FromMilliseconds(durationMs),
        FillMode = FillMode.Forward,
        Children =
        {
            new KeyFrame { Cue = new Cue(0), Setters = { new Setter(OpacityProperty, from) } },
            new KeyFrame { Cue = new Cue(1), Setters = { new Setter(OpacityProperty, to)   } },
        }
    };

    public void ShowSlide(Bitmap bitmap, string animType, int durationMs,
        int bgFadeMs = 0)
    {
        if (bitmap == null) return;

        // ZIndex 9999 keeps slides above template elements, and FadeOutSlideAsync finds stray
        // slide images by this exact value.
        var newImg = new Image { Source = bitmap, Width = OutputCanvas.Width, Height = OutputCanvas.Height, Stretch = Stretch.Uniform, ZIndex = 9999 };
        Canvas.SetLeft(newImg, 0);
        Canvas.SetTop(newImg, 0);

        // A positive bgFadeMs takes precedence over animType and durationMs.
        if (bgFadeMs > 0)
        {
            newImg.Opacity = 0;
            var oldBgImg = _slideImage;
            _slideImage = newImg; // fade in as background
            OutputCanvas.Children.Add(newImg);

            // ContinueWith may run off the UI thread, so the final opacity and the removal of the
            // old image are posted back to it.
            FadeAnim(0, 1, bgFadeMs).RunAsync(newImg).ContinueWith(_ =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    newImg.Opacity = 1;
                    if (oldBgImg != null && OutputCanvas.Children.Contains(oldBgImg))
                    {
                        OutputCanvas.Children.Remove(oldBgImg);
                    }
                }));
        }
        else if (animType == "Fade" && durationMs > 0 && _slideImage != null)
        {
            // Fade: new image fades in, old image removed after overlap
            newImg.Opacity = 0;
            _slideFadeImage = newImg;
            OutputCanvas.Children.Add(_slideFadeImage);

            var anim = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(durationMs),
                FillMode = FillMode.Forward,
                Children =
                {
                    new KeyFrame { Cue = new Cue(0),    Setters = { new Setter(OpacityProperty, 0.0) } },
                    new KeyFrame { Cue = new Cue(1),    Setters = { new Setter(OpacityProperty, 1.0)   } },
                }
            };

            // The new image is promoted before its animation ends, so a second ShowSlide during
            // the fade treats it as the old slide.
            var oldImg = _slideImage;
            _slideImage = _slideFadeImage;
            _slideFadeImage = null;

            anim.RunAsync(newImg).ContinueWith(_ =>
                Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                {
                    // Hold old image for a short moment so the incoming fade has
                    // committed opacity=1 before we pull the rug.
                    await Task.Delay(HandoffDelayMs);
                    // The old image may already be gone if a cut, ClearSlide or FadeOutSlideAsync
                    // ran during the fade.
                    if (oldImg != null && OutputCanvas.Children.Contains(oldImg))
                        OutputCanvas.Children.Remove(oldImg);
                    newImg.Opacity = 1;
                }));
        }
        else
        {
            // Cut: remove old, show new immediately
            var oldImg = _slideImage;
            // A cut also drops any image that has not been promoted.
            if (_slideFadeImage != null)
            {
                OutputCanvas.Children.Remove(_slideFadeImage);
                _slideFadeImage = null;
            }
            _slideImage = newImg;
            _slideImage.Opacity = 1;
            OutputCanvas.Children.Add(_slideImage);
            // The old slide is removed only after the new one is added, so no frame shows the
            // canvas without a slide.
            if (oldImg != null) OutputCanvas.Children.Remove(oldImg);
        }
    }

    public void ClearSlide()
    {
        if (_slideImage != null)
        {
            OutputCanvas.Children.Remove(_slideImage);
            _slideImage = null;
        }
        if (_slideFadeImage != null)
        {
            OutputCanvas.Children.Remove(_slideFadeImage);
            _slideFadeImage = null;
        }
    }

    /// <summary>Fade out the current slide, then remove it.</summary>
    public async Task FadeOutSlideAsync(int durationMs)
    {
        if (_slideImage == null) return;

        // Remove the incoming fade image (if any) — it's mid-fade, not yet the active slide
        var toRemove = OutputCanvas.Children.OfType<Image>()
            .Where(i => i.ZIndex == 9999 && i != _slideImage).ToList();
        // This removes every slide-level image except the current one, including old images still
        // waiting for their delayed removal.
        foreach (var img in toRemove)
            OutputCanvas.Children.Remove(img);
        _slideFadeImage = null;

        var current = _slideImage;
        // The fade always starts from full opacity, even if the slide is still fading in.
        current.Opacity = 1;
        try
        {
            var anim = FadeAnim(1, 0, durationMs);
            await anim.RunAsync(current);
        }
        catch { }
        // Errors from the animation are swallowed, and the slide ends invisible either way.
        current.Opacity = 0;
        // If ShowSlide replaced the slide during the await, only this image is removed, and the
        // newer slide stays.
        if (_slideImage == current) ClearSlide();
        else OutputCanvas.Children.Remove(current);
    }
}
