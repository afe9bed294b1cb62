using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace SelreNia.Services;

/// <summary>
/// Shadow implementation: the shadow comes from the same vector geometry
/// as the text itself. Text is rasterized as a WHITE alpha mask (max crispness - this is
/// exactly Blend=Normal, no maths), then the mask is blurred with a 3-pass box blur.
/// Blurred mask = soft shadow of any size and edge softness without additional text renders,
/// color is recolored manually (no semi-transparent writes, and therefore no black edges).
/// </summary>
public static class ShadowBaker
{
    /// <summary>
    /// Returns an Image positioned relative to the text's canvas:
    /// text top-left is compensated (-pad + offsetX, -pad + offsetY).
    /// </summary>
    public static unsafe Image? Bake(Control textVisual, double w, double h,
        double intensity, double offsetX, double offsetY, double opacity, Color? color = null)
    {
        int tw = (int)Math.Ceiling(w), th = (int)Math.Ceiling(h);
        if (tw <= 0 || th <= 0) return null;

        // Intensity rounds to the blur radius; negative values give 0.
        int r = (int)Math.Max(0, Math.Round(intensity));
        // Each of the three box passes spreads coverage r pixels further, so 3r plus a small
        // margin keeps the blurred edge inside the bitmap; r=5 and tw=100 give pad 19 and bw 138.
        int pad = r * 3 + 4;                      // full margin: blur doesn't get trimmed at the edge
        int bw = tw + 2 * pad, bh = th + 2 * pad;

        // This sets the mode on the caller's visual, and it stays set after return; antialiased
        // edges put partial coverage into alpha.
        TextOptions.SetTextRenderingMode(textVisual, TextRenderingMode.Antialias);

        byte[] a = new byte[bw * bh];

        using (var rtb = new RenderTargetBitmap(new PixelSize(tw, th), new Vector(96, 96)))
        {
            rtb.Render(textVisual);
            using var bmp = new WriteableBitmap(new PixelSize(tw, th), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Unpremul);
            using (var fb = bmp.Lock())
            {
                rtb.CopyPixels(fb);
                var src = (byte*)fb.Address;
                int stride = fb.RowBytes;
                // The text lands at (pad, pad) in the mask, and only the alpha byte is kept, so
                // the text colour plays no part.
                for (int y = 0; y < th; y++)
                    for (int x = 0; x < tw; x++)
                        a[(y + pad) * bw + (x + pad)] = src[y * stride + x * 4 + 3];     // alpha = coverage
            }
        }

        // intensity=0 - no blur,
        // the shadow is exactly the text, only with the given color/alpha.
        if (r > 0)
        {
            var tmp = new byte[bw * bh];
            for (int pass = 0; pass < 3; pass++)   // 3 box blurs ≈ Gaussian
            {
                // H writes into tmp and V writes back into a, so every pass ends with the result
                // in a.
                BoxBlurH(a, tmp, bw, bh, r);
                BoxBlurV(tmp, a, bw, bh, r);
            }
        }

        // recolor: shadow alpha = blurred coverage
        byte pr = color?.R ?? 0, pg = color?.G ?? 0, pb = color?.B ?? 0;
        var shadow = new WriteableBitmap(new PixelSize(bw, bh), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var fbw = shadow.Lock())
        {
            var dst = (byte*)fbw.Address;
            int stride = fbw.RowBytes;
            for (int y = 0; y < bh; y++)
                for (int x = 0; x < bw; x++)
                {
                    // Opacity scales coverage and is clamped, so 200 at opacity 0.5 gives 100, and
                    // anything above 1 saturates at 255.
                    byte alpha = (byte)Math.Clamp((int)(a[y * bw + x] * opacity), 0, 255);
                    int p = y * stride + x * 4;
                    // Output is premultiplied: each channel is colour*alpha/255, so 255 at alpha
                    // 100 stores 100. With no colour given the shadow is black.
                    dst[p] = (byte)(pb * alpha / 255);
                    dst[p + 1] = (byte)(pg * alpha / 255);
                    dst[p + 2] = (byte)(pr * alpha / 255);
                    dst[p + 3] = alpha;
                }
        }

        var img = new Image { Source = shadow, Width = bw, Height = bh, IsHitTestVisible = false };
        // This shifts back by pad so the unblurred mask lines up with the text before the offset
        // is applied.
        Canvas.SetLeft(img, -pad + offsetX);
        Canvas.SetTop(img, -pad + offsetY);
        return img;
    }

    // horizontal (rolling) sum: O(w*h) regardless of radius
    private static void BoxBlurH(byte[] src, byte[] dst, int w, int h, int r)
    {
        int div = 2 * r + 1;
        for (int y = 0; y < h; y++)
        {
            int row = y * w, sum = 0;
            for (int i = 0; i <= r && i < w; i++) sum += src[row + i];
            for (int x = 0; x < w; x++)
            {
                // Samples outside the row count as zero while the divisor stays 2r+1, so the edges
                // fade out and the pad keeps the text away from them. The sum never exceeds
                // div*255, so the result fits a byte.
                dst[row + x] = (byte)(sum / div);
                // The window slides from [x-r, x+r] to [x-r+1, x+r+1].
                int outp = x - r, inn = x + r + 1;
                if (outp >= 0) sum -= src[row + outp];
                if (inn < w) sum += src[row + inn];
            }
        }
    }

    // vertical (rolling) sum: O(w*h) regardless of radius
    private static void BoxBlurV(byte[] src, byte[] dst, int w, int h, int r)
    {
        int div = 2 * r + 1;
        for (int x = 0; x < w; x++)
        {
            int sum = 0;
            for (int i = 0; i <= r && i < h; i++) sum += src[i * w + x];
            for (int y = 0; y < h; y++)
            {
                // Same windowing as BoxBlurH, run along columns.
                dst[y * w + x] = (byte)(sum / div);
                int outp = y - r, inn = y + r + 1;
                if (outp >= 0) sum -= src[outp * w + x];
                if (inn < h) sum += src[inn * w + x];
            }
        }
    }
}
