/*
 * Saves the editor's template as a package with its images embedded, exports the canvas as a PNG
 * with soft shadows baked in, and computes snapping for dragging and resizing modules.
 * SaveTemplatePackage collects image bytes once per distinct bitmap or path and points each image
 * module at its archive entry name. It then writes the JSON and the image entries together, and
 * puts the old paths back if writing throws. OnSavePng hides selection chrome, inserts blurred
 * shadow images built from each module's alpha, renders the canvas, and undoes all of it in
 * finally. Both snap methods pick the nearest candidate line within 10 units on each axis and
 * redraw guide lines through the shared _snapGuides list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace SelreNia.Views
{
    public partial class TemplateEditorWindow : Window
    {
        /// <summary>
        /// Works in two passes over all groups. The first pass builds one archive entry per
        /// distinct image source. The second rewrites each image module's ImagePath to its entry
        /// name so that ExportToTemplateJson serializes archive-relative paths. On success the
        /// rewritten paths stay in place, so the modules now refer to entries inside the saved
        /// package.
        /// </summary>
        private void SaveTemplatePackage(string path)
        {
            // Maps an image source key (bitmap instance or path string) to its entry name, so
            // modules sharing one bitmap or one path get a single entry.
            var tempKeys = new Dictionary<object, string>();
            // Case-insensitive, so "Logo.png" and "logo.png" from different sources still get
            // distinct entry names.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var imageEntries = new List<(string Name, byte[] Bytes)>();

            foreach (GroupItem g in _groups)
                foreach (ModuleItem m in g.Modules)
                {
                    if (m.Type != ModuleType.Image || string.IsNullOrEmpty(m.ImagePath))
                        continue;
                    // A module whose ImageBitmap is null is keyed by its path string, so two
                    // modules with the same path and no bitmap share an entry.
                    object? key = ImageSourceKey(m);
                    if (key == null || tempKeys.ContainsKey(key))
                        continue;
                    // Sources that yield no bytes get no entry and are left out of tempKeys, so
                    // the second pass leaves their ImagePath unchanged.
                    byte[]? bytes = GetEmbeddableImageBytes(m, out string ext);
                    if (bytes == null)
                        continue;

                    string baseName = Path.GetFileNameWithoutExtension(m.ImagePath);
                    if (string.IsNullOrWhiteSpace(baseName))
                        baseName = "image";
                    string entryName = "images/" + baseName + "." + ext;
                    int counter = 1;
                    // Appends a counter until the name is free. For example, two different "logo"
                    // images become "images/logo.png" and "images/logo_1.png", and a third becomes
                    // "images/logo_2.png".
                    while (usedNames.Contains(entryName))
                        entryName = "images/" + baseName + "_" + counter++ + "." + ext;
                    usedNames.Add(entryName);

                    tempKeys[key] = entryName;
                    imageEntries.Add((entryName, bytes));
                }

            // Remembers each rewritten module and its previous path so a failed save can restore
            // them.
            var shareable = new List<(ModuleItem Module, string OriginalPath)>();
            foreach (GroupItem g in _groups)
                foreach (ModuleItem m in g.Modules)
                    if (m.Type == ModuleType.Image && !string.IsNullOrEmpty(m.ImagePath))
                    {
                        // Uses the same key as the first pass, so a module gets the entry name
                        // chosen for its bitmap, or for its path when it has no bitmap.
                        object? key = ImageSourceKey(m);
                        if (key != null && tempKeys.TryGetValue(key, out string? shareArc))
                        {
                            shareable.Add((m, m.ImagePath));
                            // Must happen before ExportToTemplateJson, which reads ImagePath to
                            // produce the package JSON.
                            m.ImagePath = shareArc;
                        }
                    }

            try
            {
                string json = ExportToTemplateJson();
                Services.TemplatePackage.Save(path, json, imageEntries);
            }
            catch
            {
                // Restores the pre-save paths so the editor state is unchanged when the package
                // could not be written, and the exception still reaches the caller.
                foreach ((ModuleItem m, string orig) in shareable)
                    m.ImagePath = orig;
                throw;
            }

            // Caches each image module's bitmap under its new archive path in _sessionImages.
            foreach (GroupItem g in _groups)
                foreach (ModuleItem m in g.Modules)
                    if (m.Type == ModuleType.Image && m.ImageBitmap != null && !string.IsNullOrEmpty(m.ImagePath))
                        _sessionImages[m.ImagePath] = m.ImageBitmap;
        }

        /// <summary>
        /// Prefers the bitmap instance as identity and falls back to the path string. It returns
        /// null only when both are missing, and that module is then skipped.
        /// </summary>
        private static object? ImageSourceKey(ModuleItem m)
        {
            return m.ImageBitmap as object ?? (!string.IsNullOrEmpty(m.ImagePath) ? m.ImagePath : null);
        }

        /// <summary>
        /// Tries three sources in order. First the original bytes kept in _imageBytes for this
        /// bitmap, then the entry of the same path inside the file at _currentFilePath, and last a
        /// fresh encode of the in-memory bitmap. The extension defaults to "png", which is also
        /// what the bitmap-encode fallback keeps.
        /// </summary>
        private byte[]? GetEmbeddableImageBytes(ModuleItem m, out string ext)
        {
            ext = "png";
            if (m.ImageBitmap != null && _imageBytes.TryGetValue(m.ImageBitmap, out byte[]? bytes))
            {
                // Original bytes are sniffed first because the module path may not reflect the
                // real format of the loaded data.
                ext = ImageExtFromBytes(bytes, m.ImagePath);
                return bytes;
            }
            byte[]? bytesFromArchive = Services.TemplatePackage.ReadImageBytes(_currentFilePath, m.ImagePath);
            if (bytesFromArchive != null)
            {
                // Archive bytes take their extension from the stored path, lowercased, and keep
                // "png" when the path has none.
                string? extFromPath = Path.GetExtension(m.ImagePath)?.TrimStart('.');
                if (!string.IsNullOrEmpty(extFromPath))
                    ext = extFromPath.ToLowerInvariant();
                return bytesFromArchive;
            }
            byte[]? encodedFromBitmap = null;
            if (m.ImageBitmap != null)
            {
                using MemoryStream ms = new();
                m.ImageBitmap.Save(ms);
                encodedFromBitmap = ms.ToArray();
            }
            return encodedFromBitmap;
        }

        /// <summary>
        /// Compares the leading bytes with the PNG signature and the JPEG start marker. When
        /// neither matches, it uses the path's extension, lowercased, or "png" if the path has
        /// none. For example, 89 50 4E 47 gives "png" and FF D8 FF gives "jpg".
        /// </summary>
        private static string ImageExtFromBytes(byte[] bytes, string imagePath)
        {
            if (bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                return "png";
            if (bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                return "jpg";
            string? fromPath = Path.GetExtension(imagePath)?.TrimStart('.');
            return string.IsNullOrEmpty(fromPath) ? "png" : fromPath.ToLowerInvariant();
        }

        /// <summary>
        /// Serializes through the generated AppJsonContext metadata, then for Fade, Zoom and Rotate
        /// animations writes ClipToModule as false in the JSON, whatever the object's own value is.
        /// Other animation types are written unchanged.
        /// </summary>
        private static JsonNode SerializeAnimationWithClipFix(Models.ModuleAnimation anim)
        {
            JsonNode node = System.Text.Json.JsonSerializer.SerializeToNode(anim, AppJsonContext.Default.ModuleAnimation)!;
            if (node is JsonObject obj)
            {
                if (anim.Type == "Fade" || anim.Type == "Zoom" || anim.Type == "Rotate")
                    obj["ClipToModule"] = false;
            }
            return node;
        }

        /// <summary>
        /// Exports the canvas as one PNG at its declared Width and Height. Everything it changes on
        /// the canvas for the render is undone in finally, whether the render succeeds or not.
        /// </summary>
        private async void OnSavePng(object? sender, RoutedEventArgs e)
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save template to PNG",
                FileTypeChoices = new List<FilePickerFileType>
                {
                    new("PNG Image") { Patterns = new[] { "*.png" } }
                },
                DefaultExtension = "png",
                SuggestedFileName = _currentFilePath != null 
                    ? Path.GetFileNameWithoutExtension(_currentFilePath) + ".png"
                    : "template.png"
            });

            // A cancelled picker returns null, and nothing on the canvas has been touched yet.
            if (file == null)
                return;

            // Only controls that were visible are recorded, so restoring them later does not
            // reveal chrome that was already hidden.
            var hiddenBorders = new List<Control>();
            var hiddenHandles = new List<Control>();
            
            foreach (GroupItem g in _groups)
            {
                foreach (ModuleItem m in g.Modules)
                {
                    if (m.SelectionBorder != null && m.SelectionBorder.IsVisible)
                    {
                        m.SelectionBorder.IsVisible = false;
                        hiddenBorders.Add(m.SelectionBorder);
                    }
                    if (m.ResizeHandles != null)
                    {
                        foreach (Border h in m.ResizeHandles)
                        {
                            if (h.IsVisible)
                            {
                                h.IsVisible = false;
                                hiddenHandles.Add(h);
                            }
                        }
                    }
                }
            }
            
            // Shadow proxies are added after the chrome is hidden and are removed in finally, so
            // they exist on the canvas only for this render.
            var shadowProxies = new List<Avalonia.Controls.Image>();
            AddShadowProxies(shadowProxies);
            
            try
            {
                // Rounds the canvas size to whole pixels with a minimum of 1, since a zero-sized
                // render target cannot be created. For example, a canvas of 1080.4 × 0 gives 1080
                // × 1.
                int width = Math.Max(1, (int)Math.Round(EditorCanvas.Width));
                int height = Math.Max(1, (int)Math.Round(EditorCanvas.Height));
                PixelSize pixelSize = new(width, height);
                // At 96 dpi one device-independent unit equals one pixel, so the PNG matches the
                // canvas size in units.
                Vector dpi = new(96, 96);
                // Forces a layout pass so the newly inserted proxies and the hidden chrome are
                // arranged before Render draws the canvas.
                EditorCanvas.Measure(new Avalonia.Size(EditorCanvas.Width, EditorCanvas.Height));
                EditorCanvas.Arrange(new Rect(0, 0, EditorCanvas.Width, EditorCanvas.Height));
                using RenderTargetBitmap bitmap = new(pixelSize, dpi);
                bitmap.Render(EditorCanvas);
                await using Stream stream = await file.OpenWriteAsync();
                bitmap.Save(stream);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Removes the temporary proxies before the chrome is restored, leaving the canvas
                // children as they were before the export.
                foreach (Avalonia.Controls.Image proxy in shadowProxies)
                    EditorCanvas.Children.Remove(proxy);
                
                foreach (Control b in hiddenBorders)
                    b.IsVisible = true;
                foreach (Control h in hiddenHandles)
                    h.IsVisible = true;
            }
        }

        /// <summary>
        /// Adds shadow images only for modules that are visible, sit in a visible group, and have a
        /// blur radius or an offset. Each created proxy is appended to the caller's list so it can
        /// be removed later.
        /// </summary>
        private void AddShadowProxies(List<Avalonia.Controls.Image> created)
        {
            foreach (GroupItem g in _groups)
            {
                if (!g.IsVisible) continue;
                foreach (ModuleItem m in g.Modules)
                {
                    if (!m.IsVisible || m.CanvasElement == null || !m.CanvasElement.IsVisible) continue;
                    if (m.ShadowBlurRadius <= 0 && m.ShadowOffsetX == 0 && m.ShadowOffsetY == 0) continue;
                    Avalonia.Controls.Image? proxy = CreateShadowProxy(m);
                    if (proxy == null) continue;
                    // Inserts the proxy just before the module's element in the child list, so it
                    // draws beneath that module but above earlier children. If the element is not
                    // a direct child, the proxy is appended at the end.
                    int selfIndex = EditorCanvas.Children.IndexOf(m.CanvasElement);
                    if (selfIndex >= 0)
                        EditorCanvas.Children.Insert(selfIndex, proxy);
                    else
                        EditorCanvas.Children.Add(proxy);
                    created.Add(proxy);
                }
            }
        }

        /// <summary>
        /// Builds a soft black shadow image from the module's rendered alpha channel. It renders
        /// the element into a w × h bitmap, copies the alpha into a padded buffer, blurs the buffer
        /// with three box passes, and writes it out at half opacity. Returns null when there is no
        /// element or the bounds round to an empty size.
        /// </summary>
        private unsafe Avalonia.Controls.Image? CreateShadowProxy(ModuleItem m)
        {
            Control? element = m.CanvasElement;
            if (element == null)
                return null;

            int w = (int)Math.Ceiling(m.Bounds.Width);
            int h = (int)Math.Ceiling(m.Bounds.Height);
            if (w <= 0 || h <= 0)
                return null;

            int blur = (int)Math.Max(0, Math.Round(m.ShadowBlurRadius));
            // Padding leaves room for the blur to spread past the element's edges. For example,
            // blur 5 gives pad 19, so a 100 × 40 module yields a 138 × 78 buffer.
            int pad = blur * 3 + 4;
            int sw = w + 2 * pad;
            int sh = h + 2 * pad;

            var stripped = new List<(Control c, IEffect? fx)>();
            // Removes DropShadowEffect from the element and its visual descendants for the
            // capture, so the mask holds only the module's own shape. The finally block puts the
            // effects back.
            StripShadowEffects(element, stripped);
            byte[] alpha;
            try
            {
                using RenderTargetBitmap rt = new(new PixelSize(w, h), new Vector(96, 96));
                rt.Render(element);
                alpha = new byte[sw * sh];
                using WriteableBitmap src = new(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
                using (var lockSrc = src.Lock())
                {
                    rt.CopyPixels(lockSrc);
                    // Reads byte 3 of each 4-byte Bgra8888 pixel, which is alpha, using RowBytes
                    // as the stride because rows may be padded. The value is stored pad pixels in
                    // from the buffer's top-left corner.
                    byte* pixels = (byte*)lockSrc.Address;
                    int rb = lockSrc.RowBytes;
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            byte a = pixels[y * rb + x * 4 + 3];
                            alpha[(y + pad) * sw + (x + pad)] = a;
                        }
                }
            }
            finally
            {
                foreach ((Control c, IEffect? fx) in stripped)
                    c.Effect = fx;
            }

            // Three rounds of box blur approximate a Gaussian. Each round blurs alpha horizontally
            // into tmp and then vertically back into alpha, so alpha holds the result after the
            // loop.
            if (blur > 0)
            {
                byte[] tmp = new byte[sw * sh];
                for (int pass = 0; pass < 3; pass++)
                {
                    BoxBlurH(alpha, tmp, sw, sh, blur);
                    BoxBlurV(tmp, alpha, sw, sh, blur);
                }
            }

            // With black RGB, the premultiplied colour channels are zero at every alpha, so only
            // the alpha byte needs setting.
            WriteableBitmap proxy = new(new PixelSize(sw, sh), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using (var lockDst = proxy.Lock())
            {
                byte* dst = (byte*)lockDst.Address;
                int dstRow = lockDst.RowBytes;
                for (int y = 0; y < sh; y++)
                    for (int x = 0; x < sw; x++)
                    {
                        // Halves the blurred alpha, so a fully opaque pixel becomes 127 and the
                        // shadow is drawn at about half strength.
                        byte a = (byte)Math.Clamp((int)(alpha[y * sw + x] * 0.5), 0, 255);
                        int o = y * dstRow + x * 4;
                        dst[o + 0] = 0;
                        dst[o + 1] = 0;
                        dst[o + 2] = 0;
                        dst[o + 3] = a;
                    }
            }

            Avalonia.Controls.Image image = new()
            {
                Source = proxy,
                Width = sw,
                Height = sh,
                IsHitTestVisible = false
            };
            // Moving the image back by pad lines its unblurred centre up with the module, and the
            // shadow offset then shifts it.
            Canvas.SetLeft(image, m.Bounds.X - pad + m.ShadowOffsetX);
            Canvas.SetTop(image, m.Bounds.Y - pad + m.ShadowOffsetY);
            return image;
        }

        /// <summary>
        /// Walks the visual tree depth-first and clears only DropShadowEffect instances, recording
        /// each control and its effect so the caller can restore them.
        /// </summary>
        private static void StripShadowEffects(Visual v, List<(Control, IEffect?)> list)
        {
            if (v is Control c && (c.Effect is DropShadowEffect))
            {
                list.Add((c, c.Effect));
                c.Effect = null;
            }
            foreach (Visual child in v.GetVisualChildren())
                StripShadowEffects(child, list);
        }

        /// <summary>
        /// Applies a sliding-window horizontal box blur of radius r on each row. Pixels outside the
        /// row count as zero, and every output is divided by the full window. For example, with r =
        /// 1 the row [0,30,60,90] becomes [10,30,60,50]: at x = 3 the window is 60+90+0 = 150, and
        /// 150/3 = 50.
        /// </summary>
        private static void BoxBlurH(byte[] src, byte[] dst, int width, int height, int r)
        {
            int window = (r * 2) + 1;
            for (int y = 0; y < height; y++)
            {
                int row = y * width;
                int sum = 0;
                // Seeds the sum with the window centred on x = 0; its left half falls outside the
                // row and counts as zero.
                for (int i = 0; i <= r && i < width; i++)
                    sum += src[row + i];
                for (int x = 0; x < width; x++)
                {
                    dst[row + x] = (byte)(sum / window);
                    int add = x + r + 1;
                    int rem = x - r;
                    // Drops the pixel leaving the window on the left and adds the pixel entering
                    // on the right, ready for the next x.
                    if (rem >= 0)
                        sum -= src[row + rem];
                    if (add < width)
                        sum += src[row + add];
                }
            }
        }

        /// <summary>
        /// Same sliding-window blur as BoxBlurH, run down each column with stride width. The caller
        /// swaps the buffers so each round ends back in the original array.
        /// </summary>
        private static void BoxBlurV(byte[] src, byte[] dst, int width, int height, int r)
        {
            int window = (r * 2) + 1;
            for (int x = 0; x < width; x++)
            {
                int sum = 0;
                for (int j = 0; j <= r && j < height; j++)
                    sum += src[j * width + x];
                for (int y = 0; y < height; y++)
                {
                    dst[y * width + x] = (byte)(sum / window);
                    int add = y + r + 1;
                    int rem = y - r;
                    if (rem >= 0)
                        sum -= src[rem * width + x];
                    if (add < height)
                        sum += src[add * width + x];
                }
            }
        }

        /// <summary>
        /// Returns the shift to add to the dragged bounds on each axis, and 0 on an axis where
        /// nothing is within 10 units. Candidates are checked in order: canvas edges and centre,
        /// each unselected module's edges and centre, then safe-area lines. A later candidate
        /// replaces the current one only if it is strictly closer, so the nearest line wins and
        /// ties keep the first found.
        /// </summary>
        private (double snapX, double snapY) CalculateSnap(Rect currentBounds, ModuleItem currentModule)
        {
            double snapX = 0;
            double snapY = 0;
            // Starting one unit above the 10-unit limit lets any candidate at distance 10 or less
            // be accepted first.
            double threshold = 11;
            double xThreshold = threshold;
            double yThreshold = threshold;
            
            double? snapGuideX = null;
            double? snapGuideY = null;

            double cx = currentBounds.Left + currentBounds.Width / 2.0;
            double cy = currentBounds.Top + currentBounds.Height / 2.0;

            // For example, a Left of 7 gives a distance of 7 and a shift of −7 with the guide at x
            // = 0. A module edge found later at distance 2 then replaces it.
            double dXCanvasL = Math.Abs(currentBounds.Left - 0);
            if (dXCanvasL < xThreshold && dXCanvasL <= 10)
            {
                xThreshold = dXCanvasL;
                snapX = 0 - currentBounds.Left;
                snapGuideX = 0;
            }

            double dXCanvasR = Math.Abs(currentBounds.Right - CanvasWidth);
            if (dXCanvasR < xThreshold && dXCanvasR <= 10)
            {
                xThreshold = dXCanvasR;
                snapX = CanvasWidth - currentBounds.Right;
                snapGuideX = CanvasWidth;
            }

            double dXCanvasC = Math.Abs(cx - CanvasWidth / 2.0);
            if (dXCanvasC < xThreshold && dXCanvasC <= 10)
            {
                xThreshold = dXCanvasC;
                snapX = CanvasWidth / 2.0 - cx;
                snapGuideX = CanvasWidth / 2.0;
            }

            double dYCanvasT = Math.Abs(currentBounds.Top - 0);
            if (dYCanvasT < yThreshold && dYCanvasT <= 10)
            {
                yThreshold = dYCanvasT;
                snapY = 0 - currentBounds.Top;
                snapGuideY = 0;
            }

            double dYCanvasB = Math.Abs(currentBounds.Bottom - CanvasHeight);
            if (dYCanvasB < yThreshold && dYCanvasB <= 10)
            {
                yThreshold = dYCanvasB;
                snapY = CanvasHeight - currentBounds.Bottom;
                snapGuideY = CanvasHeight;
            }

            double dYCanvasC = Math.Abs(cy - CanvasHeight / 2.0);
            if (dYCanvasC < yThreshold && dYCanvasC <= 10)
            {
                yThreshold = dYCanvasC;
                snapY = CanvasHeight / 2.0 - cy;
                snapGuideY = CanvasHeight / 2.0;
            }

            foreach (GroupItem g in _groups)
            {
                foreach (ModuleItem m in g.Modules)
                {
                    // Selected modules are skipped, so modules being dragged together do not snap
                    // to each other.
                    if (_selectedModules.Contains(m)) continue;
                    Rect b = m.Bounds;

                    // Tests all four edge pairings so the dragged module can line up flush with
                    // another module or sit against it.
                    double dLL = Math.Abs(currentBounds.Left - b.Left);
                    if (dLL < xThreshold && dLL <= 10)
                    {
                        xThreshold = dLL; snapX = b.Left - currentBounds.Left; snapGuideX = b.Left;
                    }

                    double dLR = Math.Abs(currentBounds.Left - b.Right);
                    if (dLR < xThreshold && dLR <= 10)
                    {
                        xThreshold = dLR; snapX = b.Right - currentBounds.Left; snapGuideX = b.Right;
                    }

                    double dRL = Math.Abs(currentBounds.Right - b.Left);
                    if (dRL < xThreshold && dRL <= 10)
                    {
                        xThreshold = dRL; snapX = b.Left - currentBounds.Right; snapGuideX = b.Left;
                    }

                    double dRR = Math.Abs(currentBounds.Right - b.Right);
                    if (dRR < xThreshold && dRR <= 10)
                    {
                        xThreshold = dRR; snapX = b.Right - currentBounds.Right; snapGuideX = b.Right;
                    }

                    double dTT = Math.Abs(currentBounds.Top - b.Top);
                    if (dTT < yThreshold && dTT <= 10)
                    {
                        yThreshold = dTT; snapY = b.Top - currentBounds.Top; snapGuideY = b.Top;
                    }

                    double dTB = Math.Abs(currentBounds.Top - b.Bottom);
                    if (dTB < yThreshold && dTB <= 10)
                    {
                        yThreshold = dTB; snapY = b.Bottom - currentBounds.Top; snapGuideY = b.Bottom;
                    }

                    double dBT = Math.Abs(currentBounds.Bottom - b.Top);
                    if (dBT < yThreshold && dBT <= 10)
                    {
                        yThreshold = dBT; snapY = b.Top - currentBounds.Bottom; snapGuideY = b.Top;
                    }

                    double dBB = Math.Abs(currentBounds.Bottom - b.Bottom);
                    if (dBB < yThreshold && dBB <= 10)
                    {
                        yThreshold = dBB; snapY = b.Bottom - currentBounds.Bottom; snapGuideY = b.Bottom;
                    }

                    double tcx = b.Left + b.Width / 2.0;
                    double tcy = b.Top + b.Height / 2.0;

                    double dcx = Math.Abs(cx - tcx);
                    if (dcx < xThreshold && dcx <= 10)
                    {
                        xThreshold = dcx;
                        snapX = tcx - cx;
                        snapGuideX = tcx;
                    }

                    double dcy = Math.Abs(cy - tcy);
                    if (dcy < yThreshold && dcy <= 10)
                    {
                        yThreshold = dcy;
                        snapY = tcy - cy;
                        snapGuideY = tcy;
                    }
                }
            }
            
            (double[] safeX, double[] safeY) = GetSafeAreaSnapLines();
            
            foreach (double safeLine in safeX)
            {
                double dL = Math.Abs(currentBounds.Left - safeLine);
                if (dL < xThreshold && dL <= 10)
                {
                    xThreshold = dL;
                    snapX = safeLine - currentBounds.Left;
                    snapGuideX = safeLine;
                }
                
                double dR = Math.Abs(currentBounds.Right - safeLine);
                if (dR < xThreshold && dR <= 10)
                {
                    xThreshold = dR;
                    snapX = safeLine - currentBounds.Right;
                    snapGuideX = safeLine;
                }
            }
            
            foreach (double safeLine in safeY)
            {
                double dT = Math.Abs(currentBounds.Top - safeLine);
                if (dT < yThreshold && dT <= 10)
                {
                    yThreshold = dT;
                    snapY = safeLine - currentBounds.Top;
                    snapGuideY = safeLine;
                }
                
                double dB = Math.Abs(currentBounds.Bottom - safeLine);
                if (dB < yThreshold && dB <= 10)
                {
                    yThreshold = dB;
                    snapY = safeLine - currentBounds.Bottom;
                    snapGuideY = safeLine;
                }
            }
            
            // Redraws the guides on every call, so when nothing snaps the previous guides are
            // cleared and none are drawn.
            UpdateSnapGuides(snapGuideX, snapGuideY);
            return (snapX, snapY);
        }
        
        /// <summary>
        /// Replaces the current guides with at most one vertical and one horizontal line, each
        /// spanning the full canvas at the snapped coordinate.
        /// </summary>
        private void UpdateSnapGuides(double? snapX, double? snapY)
        {
            ClearSnapGuides();
            
            var guideBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#B02438"), 1.0);
            
            if (snapX.HasValue)
            {
                var line = new Avalonia.Controls.Shapes.Line
                {
                    StartPoint = new Avalonia.Point(snapX.Value, 0),
                    EndPoint = new Avalonia.Point(snapX.Value, CanvasHeight),
                    Stroke = guideBrush,
                    StrokeThickness = 2.0,
                    ZIndex = 10000
                };
                EditorCanvas.Children.Add(line);
                // Tracking each line in _snapGuides is what lets ClearSnapGuides remove it again.
                _snapGuides.Add(line);
            }
            
            if (snapY.HasValue)
            {
                var line = new Avalonia.Controls.Shapes.Line
                {
                    StartPoint = new Avalonia.Point(0, snapY.Value),
                    EndPoint = new Avalonia.Point(CanvasWidth, snapY.Value),
                    Stroke = guideBrush,
                    StrokeThickness = 2.0,
                    ZIndex = 10000
                };
                EditorCanvas.Children.Add(line);
                _snapGuides.Add(line);
            }
        }
        
        /// <summary>
        /// Removes only the lines recorded in _snapGuides and then empties the list, so other
        /// canvas children are not affected.
        /// </summary>
        private void ClearSnapGuides()
        {
            foreach (Avalonia.Controls.Shapes.Line line in _snapGuides)
            {
                EditorCanvas.Children.Remove(line);
            }
            _snapGuides.Clear();
        }

        /// <summary>
        /// Same nearest-within-10 search as CalculateSnap, but it tests only the edges that the
        /// resize handle moves, with no centre snapping. It skips only the module being resized,
        /// not other selected modules.
        /// </summary>
        private (double snapX, double snapY) CalculateSnapForResize(Rect currentBounds, ModuleItem module, string corner)
        {
            double snapX = 0;
            double snapY = 0;
            double threshold = 11;
            double xThreshold = threshold;
            double yThreshold = threshold;
            
            double? snapGuideX = null;
            double? snapGuideY = null;

            // The letters in corner decide which edges are tested. 'e' tests the right edge, 'w'
            // the left, 's' the bottom and 'n' the top. For example, "se" tests the right and
            // bottom edges.
            bool snapLeft = corner.Contains('e');
            bool snapRight = corner.Contains('w');
            bool snapBottom = corner.Contains('s');
            bool snapTop = corner.Contains('n');

            if (snapLeft)
            {
                double dXCanvasR = Math.Abs(currentBounds.Right - CanvasWidth);
                if (dXCanvasR < xThreshold && dXCanvasR <= 10)
                {
                    xThreshold = dXCanvasR; snapX = CanvasWidth - currentBounds.Right; snapGuideX = CanvasWidth;
                }
            }
            if (snapRight)
            {
                double dXCanvasL = Math.Abs(currentBounds.Left - 0);
                if (dXCanvasL < xThreshold && dXCanvasL <= 10)
                {
                    xThreshold = dXCanvasL; snapX = 0 - currentBounds.Left; snapGuideX = 0;
                }
            }
            if (snapBottom)
            {
                double dYCanvasB = Math.Abs(currentBounds.Bottom - CanvasHeight);
                if (dYCanvasB < yThreshold && dYCanvasB <= 10)
                {
                    yThreshold = dYCanvasB; snapY = CanvasHeight - currentBounds.Bottom; snapGuideY = CanvasHeight;
                }
            }
            if (snapTop)
            {
                double dYCanvasT = Math.Abs(currentBounds.Top - 0);
                if (dYCanvasT < yThreshold && dYCanvasT <= 10)
                {
                    yThreshold = dYCanvasT; snapY = 0 - currentBounds.Top; snapGuideY = 0;
                }
            }

            foreach (GroupItem g in _groups)
            {
                foreach (ModuleItem m in g.Modules)
                {
                    // Skips the resized module by reference so it cannot snap to its own current
                    // bounds.
                    if (m == module) continue;
                    Rect b = m.Bounds;

                    if (snapLeft)
                    {
                        double dRL = Math.Abs(currentBounds.Right - b.Left);
                        double dRR = Math.Abs(currentBounds.Right - b.Right);
                        // The right edge is compared with another module's left and right edges.
                        // Each test still needs to be strictly closer than the best match so far.
                        if (dRL < xThreshold && dRL <= 10) { xThreshold = dRL; snapX = b.Left - currentBounds.Right; snapGuideX = b.Left; }
                        if (dRR < xThreshold && dRR <= 10) { xThreshold = dRR; snapX = b.Right - currentBounds.Right; snapGuideX = b.Right; }
                    }
                    if (snapRight)
                    {
                        double dLL = Math.Abs(currentBounds.Left - b.Left);
                        double dLR = Math.Abs(currentBounds.Left - b.Right);
                        if (dLL < xThreshold && dLL <= 10) { xThreshold = dLL; snapX = b.Left - currentBounds.Left; snapGuideX = b.Left; }
                        if (dLR < xThreshold && dLR <= 10) { xThreshold = dLR; snapX = b.Right - currentBounds.Left; snapGuideX = b.Right; }
                    }
                    if (snapBottom)
                    {
                        double dBT = Math.Abs(currentBounds.Bottom - b.Top);
                        double dBB = Math.Abs(currentBounds.Bottom - b.Bottom);
                        if (dBT < yThreshold && dBT <= 10) { yThreshold = dBT; snapY = b.Top - currentBounds.Bottom; snapGuideY = b.Top; }
                        if (dBB < yThreshold && dBB <= 10) { yThreshold = dBB; snapY = b.Bottom - currentBounds.Bottom; snapGuideY = b.Bottom; }
                    }
                    if (snapTop)
                    {
                        double dTT = Math.Abs(currentBounds.Top - b.Top);
                        double dTB = Math.Abs(currentBounds.Top - b.Bottom);
                        if (dTT < yThreshold && dTT <= 10) { yThreshold = dTT; snapY = b.Top - currentBounds.Top; snapGuideY = b.Top; }
                        if (dTB < yThreshold && dTB <= 10) { yThreshold = dTB; snapY = b.Bottom - currentBounds.Top; snapGuideY = b.Bottom; }
                    }
                }
            }
            
            (double[] safeX, double[] safeY) = GetSafeAreaSnapLines();
            
            // Safe-area lines are tested only against edges the handle moves, after the canvas and
            // module candidates.
            foreach (double safeLine in safeX)
            {
                if (snapLeft)
                {
                    double dR = Math.Abs(currentBounds.Right - safeLine);
                    if (dR < xThreshold && dR <= 10)
                    {
                        xThreshold = dR;
                        snapX = safeLine - currentBounds.Right;
                        snapGuideX = safeLine;
                    }
                }
                if (snapRight)
                {
                    double dL = Math.Abs(currentBounds.Left - safeLine);
                    if (dL < xThreshold && dL <= 10)
                    {
                        xThreshold = dL;
                        snapX = safeLine - currentBounds.Left;
                        snapGuideX = safeLine;
                    }
                }
            }
            
            foreach (double safeLine in safeY)
            {
                if (snapBottom)
                {
                    double dB = Math.Abs(currentBounds.Bottom - safeLine);
                    if (dB < yThreshold && dB <= 10)
                    {
                        yThreshold = dB;
                        snapY = safeLine - currentBounds.Bottom;
                        snapGuideY = safeLine;
                    }
                }
                if (snapTop)
                {
                    double dT = Math.Abs(currentBounds.Top - safeLine);
                    if (dT < yThreshold && dT <= 10)
                    {
                        yThreshold = dT;
                        snapY = safeLine - currentBounds.Top;
                        snapGuideY = safeLine;
                    }
                }
            }
            
            // Updates the guides for the resize result in the same way as a drag, clearing them
            // when neither axis snapped.
            UpdateSnapGuides(snapGuideX, snapGuideY);
            return (snapX, snapY);
        }
    }
}
