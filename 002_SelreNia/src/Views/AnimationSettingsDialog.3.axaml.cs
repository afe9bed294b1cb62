/*
 * Previews a component's animations on the dialog canvas. It asks GetPreview for the elements and
 * size, sizes the canvas to match and renders the elements. It then plays the entry and/or exit
 * animations, awaiting delays between them.
 */
using Avalonia.Controls;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class AnimationSettingsDialog : Window
{
    private async void PreviewAnimation(bool playIn, bool playOut)
    {
        // Replays the configured animations: fade in → hold → fade out.
        int run = ++_previewRun;
        if (GetPreview == null) return;
        var (previewElements, w, h) = GetPreview();
        PreviewCanvas.Width = w;
        PreviewCanvas.Height = h;
        CompositionRenderer.Render(PreviewCanvas, previewElements, true, false, false);
        if (playIn)
        {
            CompositionRenderer.PlayAnimations(PreviewCanvas, previewElements, true);
            if (!playOut) return;
            await System.Threading.Tasks.Task.Delay(PreviewAnimDurationMs(previewElements, true) + 1000);
            if (run != _previewRun) return;
        }
        CompositionRenderer.PlayAnimations(PreviewCanvas, previewElements, false);
        await System.Threading.Tasks.Task.Delay(PreviewAnimDurationMs(previewElements, false) + 50);
        if (run == _previewRun)
            CompositionRenderer.Render(PreviewCanvas, previewElements, false, false, true);
    }
}
