using System;
using System.Threading.Tasks;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Styling;

namespace SelreNia.Views;

/// <summary>
/// The full-screen key output: the template drawn in key mode, the straight key frame when the
/// external capture runs, and a white cover for the slideshow (slides fill the whole picture).
/// </summary>
public partial class KeyWindow : Window
{
    public Canvas Canvas => KeyCanvas;

    public KeyWindow()
    {
        InitializeComponent();
    }

    /// <summary>The overlays are kept the same size as the canvas so they line up with it.</summary>
    public void SetCanvasSize(int width, int height)
    {
        KeyCanvas.Width = width;
        KeyCanvas.Height = height;
        StraightOverlay.Width = width;
        StraightOverlay.Height = height;
        WhiteOverlay.Width = width;
        WhiteOverlay.Height = height;
    }

    public void SetStraightFrame(Bitmap? bitmap)
    {
        StraightOverlay.Source = bitmap;
        StraightOverlay.IsVisible = bitmap != null;
        StraightOverlay.InvalidateVisual();
    }

    public void HideStraight()
    {
        StraightOverlay.Source = null;
        StraightOverlay.IsVisible = false;
    }

    /// <summary>Full white key at once (on) or none (off).</summary>
    public void SetWhite(bool on)
    {
        WhiteOverlay.Opacity = on ? 1 : 0;
    }

    /// <summary>Fades the white key in or out from where it stands now.</summary>
    public async Task FadeWhiteAsync(bool show, int durationMs)
    {
        double from = WhiteOverlay.Opacity;
        // The end value is set first and the animation plays over it, so the key stays at its
        // target once the animation has finished (or failed).
        SetWhite(show);
        if (durationMs <= 0) return;
        var anim = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(durationMs),
            Children =
            {
                new KeyFrame { Cue = new Cue(0), Setters = { new Setter(OpacityProperty, from) } },
                new KeyFrame { Cue = new Cue(1), Setters = { new Setter(OpacityProperty, show ? 1.0 : 0.0) } },
            }
        };
        try { await anim.RunAsync(WhiteOverlay); }
        catch { }
    }
}
