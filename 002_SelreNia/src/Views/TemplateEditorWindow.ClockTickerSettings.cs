/*
 * Handles the template editor's toolbar and settings dialogs for text, ticker, clock and image
 * modules. Toolbar handlers change the chosen property on each matching module in
 * `_selectedModules`, redraw it with `RefreshModuleCanvas`, and then call `RefreshCanvasZOrder`
 * and `SaveState` only when at least one module matched. The text box, ticker and clock dialogs
 * are single instances held in fields. Reopening one refreshes and activates it; its Closed
 * handler clears the field so the next call builds a new window. Dialog apply callbacks write to
 * modules live, and undo state is saved only when the dialog's commit callback runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using SelreNia.Models;
using SelreNia.Services;
using SelreNia.Views;

namespace SelreNia.Views;

    public partial class TemplateEditorWindow
{
    private void OnFontFamilyChanged(object? sender, SelectionChangedEventArgs e)
    {
        // This flag guards against feedback while the toolbar is being synced from the selection:
        // without it, setting the combo box would write the font back into every selected module
        // and save an extra undo state.
        if (_isUpdatingToolbarFromSelection) return;
        if (CbFontFamily.SelectedItem is ComboBoxItem item && item.Content is string fontName)
        {
            // Skip separator items
            if (fontName.StartsWith("─")) return;
            // Apply to currently selected modules that have fonts (text, ticker, clock)
            foreach (var m in _selectedModules.Where(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
            {
                m.FontFamily = fontName;
                RefreshModuleCanvas(m);
            }
            // Save state and push back to Z-order only if at least one selected module has a font
            if (_selectedModules.Any(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
            {
                RefreshCanvasZOrder();
                SaveState("OnFontFamilyChanged");
            }
        }
    }

    // Image Alignment Toolbar Handlers
    private void OnImageAlignTopLeft(object? sender, RoutedEventArgs e)
    {
        // Only image modules are affected. If the selection holds no image, nothing is redrawn or
        // saved.
        foreach (var m in _selectedModules.Where(x => x.Type == ModuleType.Image))
        {
            m.ImageAlign = "TopLeft";
            RefreshModuleCanvas(m);
        }
        if (_selectedModules.Any(x => x.Type == ModuleType.Image))
        {
            RefreshCanvasZOrder();
            SaveState("OnImageAlignTopLeft");
        }
    }
    private void OnImageAlignBottomLeft(object? sender, RoutedEventArgs e)
    {
        foreach (var m in _selectedModules.Where(x => x.Type == ModuleType.Image))
        {
            m.ImageAlign = "BottomLeft";
            RefreshModuleCanvas(m);
        }
        if (_selectedModules.Any(x => x.Type == ModuleType.Image))
        {
            RefreshCanvasZOrder();
            SaveState("OnImageAlignBottomLeft");
        }
    }
    private void OnImageAlignCenter(object? sender, RoutedEventArgs e)
    {
        foreach (var m in _selectedModules.Where(x => x.Type == ModuleType.Image))
        {
            m.ImageAlign = "Center";
            RefreshModuleCanvas(m);
        }
        if (_selectedModules.Any(x => x.Type == ModuleType.Image))
        {
            RefreshCanvasZOrder();
            SaveState("OnImageAlignCenter");
        }
    }
    private void OnImageAlignFit(object? sender, RoutedEventArgs e)
    {
        foreach (var m in _selectedModules.Where(x => x.Type == ModuleType.Image))
        {
            m.ImageAlign = "Fit";
            // Also resize module bounds to fit the image
            {
                if (m.ImageBitmap != null)
                {
                    // `multiplier` is the bitmap's width-to-height ratio. The branch below keeps
                    // that ratio, fits inside the current bounds, and never grows past the
                    // bitmap's own pixel size.
                    var multiplier = m.ImageBitmap.Size.Width / m.ImageBitmap.Size.Height;
                    double newWidth, newHeight;
                    // If the box is wider than the image, height is the limit. Example with a
                    // 400x200 bitmap (ratio 2) and 600x100 bounds: ratio 6 > 2, so height =
                    // min(100, 200) = 100 and width = 200. With 300x300 bounds, ratio 1 goes to
                    // the else branch: width = min(300, 400) = 300 and height = 150.
                    if (((m.Bounds.Width) / (m.Bounds.Height)) > multiplier)
                    {
                        newHeight = Math.Min(m.Bounds.Height, m.ImageBitmap.Size.Height);
                        newWidth = newHeight * multiplier;
                    }
                    else
                    {
                        newWidth = Math.Min(m.Bounds.Width, m.ImageBitmap.Size.Width);
                        newHeight = newWidth / multiplier;
                    }
                    // This caps the result at the bitmap's natural size. The X/Y position is kept,
                    // so the box shrinks toward its top-left corner.
                    if (newWidth > m.ImageBitmap.Size.Width || newHeight > m.ImageBitmap.Size.Height)
                    {
                        newWidth = m.ImageBitmap.Size.Width;
                        newHeight = m.ImageBitmap.Size.Height;
                    }
                    m.Bounds = new Avalonia.Rect(m.Bounds.X, m.Bounds.Y, newWidth, newHeight);
                }
            }
            RefreshModuleCanvas(m);
        }
        if (_selectedModules.Any(x => x.Type == ModuleType.Image))
        {
            // The bounds may have changed, so the selection borders are redrawn to match the new
            // size before the undo state is saved.
            UpdateSelectionBorders();
            RefreshCanvasZOrder();
            SaveState("OnImageAlignFit");
        }
    }

    // Text Toolbar Handlers
    private void OnToggleTextWrap(object? sender, RoutedEventArgs e)
    {
        // Each module flips its own value, so a mixed selection with some modules wrapped and some
        // not stays mixed, only inverted. The toolbar button then reflects only the first selected
        // module.
        foreach (var m in _selectedModules.Where(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
        {
            m.TextWordWrapping = m.TextWordWrapping == "Wrap" ? "NoWrap" : "Wrap";
            RefreshModuleCanvas(m);
        }
        if (_selectedModules.Any(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
        {
            RefreshCanvasZOrder();
            UpdateTextWrapButton();
            SaveState("OnToggleTextWrap");
        }
    }
    /// <summary>
    /// The button shows one brush when the first selected module has wrapping on and another when
    /// it is off. With an empty selection, or when the first module is not Text, Ticker or Clock,
    /// the background is left as it was.
    /// </summary>
    private void UpdateTextWrapButton()
    {
        if (_selectedModules.Count > 0)
        {
            if (_selectedModules[0].Type == ModuleType.Text || _selectedModules[0].Type == ModuleType.Ticker || _selectedModules[0].Type == ModuleType.Clock)
            {
                var isWrap = _selectedModules[0].TextWordWrapping == "Wrap";
                BtnTextWrap.Background = isWrap
                    ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6D7D"), 1)
                    : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF313244"), 1);
            }
        }
    }

    private void OnToggleTextShrink(object? sender, RoutedEventArgs e)
    {
        foreach (var m in _selectedModules.Where(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
        {
            // "Shrink" and "None" are the only two values this toggle writes. Any other stored
            // value counts as not shrinking and becomes "Shrink".
            m.AutoSize = m.AutoSize == "Shrink" ? "None" : "Shrink";
            RefreshModuleCanvas(m);
        }
        if (_selectedModules.Any(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
        {
            RefreshCanvasZOrder();
            UpdateTextShrinkButton();
            SaveState("OnToggleTextShrink");
        }
    }
    /// <summary>
    /// Same pattern as UpdateTextWrapButton, keyed on AutoSize == "Shrink". ApplyTextBoxSettings
    /// also calls it after forcing AutoSize to "None".
    /// </summary>
    private void UpdateTextShrinkButton()
    {
        if (_selectedModules.Count > 0)
        {
            if (_selectedModules[0].Type == ModuleType.Text || _selectedModules[0].Type == ModuleType.Ticker || _selectedModules[0].Type == ModuleType.Clock)
            {
                var isShrink = _selectedModules[0].AutoSize == "Shrink";
                BtnTextShrink.Background = isShrink
                    ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6D7D"), 1)
                    : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF313244"), 1);
            }
        }
    }

    private void OnToggleBold(object? sender, RoutedEventArgs e)
    {
        foreach (var m in _selectedModules.Where(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
        {
            // This turns Bold on or off per module. Any weight other than "Bold" counts as off and
            // becomes "Bold".
            m.FontWeight = m.FontWeight == "Bold" ? "Normal" : "Bold";
            RefreshModuleCanvas(m);
        }
        if (_selectedModules.Any(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
        {
            RefreshCanvasZOrder();
            UpdateBoldButton();
            SaveState("OnToggleBold");
        }
    }
    private void UpdateBoldButton()
    {
        if (_selectedModules.Count > 0)
        {
            if (_selectedModules[0].Type == ModuleType.Text || _selectedModules[0].Type == ModuleType.Ticker || _selectedModules[0].Type == ModuleType.Clock)
            {
                var isBold = _selectedModules[0].FontWeight == "Bold";
                BtnBold.Background = isBold
                    ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6D7D"), 1)
                    : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF313244"), 1);
            }
        }
    }

    private void OnToggleItalic(object? sender, RoutedEventArgs e)
    {
        foreach (var m in _selectedModules.Where(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
        {
            // FontStyle flips between "Italic" and "Normal". RecalculateTextBoxBounds reads the
            // same string when it measures text.
            m.FontStyle = m.FontStyle == "Italic" ? "Normal" : "Italic";
            RefreshModuleCanvas(m);
        }
        if (_selectedModules.Any(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
        {
            RefreshCanvasZOrder();
            UpdateItalicButton();
            SaveState("OnToggleItalic");
        }
    }
    private void UpdateItalicButton()
    {
        if (_selectedModules.Count > 0)
        {
            if (_selectedModules[0].Type == ModuleType.Text || _selectedModules[0].Type == ModuleType.Ticker || _selectedModules[0].Type == ModuleType.Clock)
            {
                var isItalic = _selectedModules[0].FontStyle == "Italic";
                BtnItalic.Background = isItalic
                    ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6D7D"), 1)
                    : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF313244"), 1);
            }
        }
    }

    private void OnToggleUppercase(object? sender, RoutedEventArgs e)
    {
        foreach (var m in _selectedModules.Where(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
        {
            // Only "Uppercase" and "None" are written. RecalculateTextBoxBounds applies the
            // uppercase change itself so that the measured width matches what is shown.
            m.TextTransform = m.TextTransform == "Uppercase" ? "None" : "Uppercase";
            RefreshModuleCanvas(m);
        }
        if (_selectedModules.Any(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
        {
            RefreshCanvasZOrder();
            UpdateUppercaseButton();
            SaveState("OnToggleUppercase");
        }
    }
    private void UpdateUppercaseButton()
    {
        if (_selectedModules.Count > 0)
        {
            if (_selectedModules[0].Type == ModuleType.Text || _selectedModules[0].Type == ModuleType.Ticker || _selectedModules[0].Type == ModuleType.Clock)
            {
                var isUpper = _selectedModules[0].TextTransform == "Uppercase";
                BtnUppercase.Background = isUpper
                    ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6B6D7D"), 1)
                    : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF313244"), 1);
            }
        }
    }

    private void OnTextBoxSettings(object? sender, RoutedEventArgs e)
    {
        // The dialog opens only when the first selected module is a Text module, and its starting
        // values come from that module. Ticker and clock modules can still be selected alongside
        // it.
        if (_selectedModules.Count == 0 || _selectedModules[0].Type != ModuleType.Text) return;
        var module = _selectedModules[0];

        // If the dialog is already open, it is reloaded from the current module and brought to the
        // front instead of opening a second window.
        if (_textBoxSettingsWindow != null && _textBoxSettingsWindow.IsVisible)
        {
            _textBoxSettingsWindow.UpdateFromModule(
                module.TextBoxAutoSize, module.TextBoxAnchor,
                module.TextBoxPaddingTop, module.TextBoxPaddingRight,
                module.TextBoxPaddingBottom, module.TextBoxPaddingLeft,
                module.TextBoxBackground, module.TextBoxCornerRadius,
                module.TextBoxStroke, module.TextBoxStrokeThickness);
            _textBoxSettingsWindow.Activate();
            return;
        }

        _textBoxSettingsWindow = new TextBoxSettingsWindow();
        // The first callback is a live preview that runs whenever the dialog changes a value. The
        // second runs on OK and is the only place an undo state is saved for these settings.
        _textBoxSettingsWindow.Initialize(
            module.TextBoxAutoSize, module.TextBoxAnchor,
            module.TextBoxPaddingTop, module.TextBoxPaddingRight,
            module.TextBoxPaddingBottom, module.TextBoxPaddingLeft,
            module.TextBoxBackground, module.TextBoxCornerRadius,
            module.TextBoxStroke, module.TextBoxStrokeThickness,
            (autoSize, anchor, paddingTop, paddingRight, paddingBottom, paddingLeft, background, cornerRadius, stroke, strokeThickness) =>
            {
                ApplyTextBoxSettings(autoSize, anchor, paddingTop, paddingRight, paddingBottom, paddingLeft, background, cornerRadius, stroke, strokeThickness);
            },
            () =>
            {
                CommitTextBoxSettings();
            }
        );
        // Clearing the field on close makes the IsVisible check above fall through, so the next
        // call builds a fresh window.
        _textBoxSettingsWindow.Closed += (s, args) => _textBoxSettingsWindow = null;
        _textBoxSettingsWindow.Show(this);
    }

    private void ApplyTextBoxSettings(string autoSize, string anchor, double paddingTop, double paddingRight, double paddingBottom, double paddingLeft, BrushData? background, double cornerRadius, BrushData? stroke, double strokeThickness)
    {
        // This writes to every selected Text, Ticker and Clock module, not only the Text module
        // the dialog was loaded from.
        foreach (var m in _selectedModules.Where(x => x.Type == ModuleType.Text || x.Type == ModuleType.Ticker || x.Type == ModuleType.Clock))
        {
            m.TextBoxAutoSize = autoSize;
            m.TextBoxAnchor = anchor;
            // The text alignment is tied to the box anchor, so changing the anchor in the dialog
            // also realigns the text inside the box.
            m.TextAlign = anchor;
            m.TextBoxPaddingTop = paddingTop;
            m.TextBoxPaddingRight = paddingRight;
            m.TextBoxPaddingBottom = paddingBottom;
            m.TextBoxPaddingLeft = paddingLeft;
           
            // Disable "Shrink" (AutoSize) when isn't "None"
            if (autoSize != "None")
            {
                m.AutoSize = "None";
                m.VerticalAlign = "Top";
                UpdateTextShrinkButton();
            }
            m.TextBoxBackground = background;
            m.TextBoxCornerRadius = cornerRadius;
            m.TextBoxStroke = stroke;
            m.TextBoxStrokeThickness = strokeThickness;

            // Bounds are recomputed before the redraw, so the module is drawn at its new size.
            RecalculateTextBoxBounds(m);
            RefreshModuleCanvas(m);
            
            // Force selection border to recreate (remove old one so CreateSelectionBorder creates new one)
            if (m.SelectionBorder != null)
            {
                EditorCanvas.Children.Remove(m.SelectionBorder);
                m.SelectionBorder = null;
            }
            if (m.ResizeHandles != null)
            {
                foreach (var h in m.ResizeHandles) EditorCanvas.Children.Remove(h);
                m.ResizeHandles = null;
            }
            CreateSelectionBorder(m);
        }
        // No SaveState here: a preview change can be undone only after CommitTextBoxSettings
        // records it.
        RefreshCanvasZOrder();
        UpdateTextBoxButton();
    }

    private void CommitTextBoxSettings()
    {
        SaveState("TextBoxSettings OK");
    }

    /// <summary>
    /// This keeps an open dialog in step with the selection. It does nothing when the dialog is
    /// closed, and it leaves the dialog unchanged if the first selected module is not Text.
    /// </summary>
    private void UpdateTextBoxSettingsWindow()
    {
        if (_textBoxSettingsWindow == null || !_textBoxSettingsWindow.IsVisible) return;
        if (_selectedModules.Count > 0 && _selectedModules[0].Type == ModuleType.Text)
        {
            var module = _selectedModules[0];
            _textBoxSettingsWindow.UpdateFromModule(
                module.TextBoxAutoSize, module.TextBoxAnchor,
                module.TextBoxPaddingTop, module.TextBoxPaddingRight,
                module.TextBoxPaddingBottom, module.TextBoxPaddingLeft,
                module.TextBoxBackground, module.TextBoxCornerRadius,
                module.TextBoxStroke, module.TextBoxStrokeThickness);
        }
    }

    private void UpdateTextBoxButton()
    {
        if (_selectedModules.Count > 0 && _selectedModules[0].Type == ModuleType.Text)
        {
            // The button is highlighted whenever any box auto-size mode other than "None" is
            // active.
            var hasSettings = _selectedModules[0].TextBoxAutoSize != "None";
            BtnTextBoxSettings.Background = hasSettings
                ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF42272E"), 1)
                : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF313244"), 1);
        }
    }

    /// <summary>
    /// Resizes a Text module's box to fit its text when box auto-size is "Width", "Height" or
    /// "Both". For "None", and for non-Text modules, the method returns without changes.
    /// </summary>
    private void RecalculateTextBoxBounds(ModuleItem m)
    {
        if (m.Type != ModuleType.Text || m.TextBoxAutoSize == "None") return;

        double padH = m.TextBoxPaddingLeft + m.TextBoxPaddingRight;
        double padV = m.TextBoxPaddingTop + m.TextBoxPaddingBottom;
        // The stroke is counted on both sides of the box, so its thickness is doubled.
        double strokeExtra = m.TextBoxStrokeThickness * 2;

        var displayText = m.Text ?? "";
        if (m.TextTransform == "Uppercase")
            displayText = displayText.ToUpperInvariant();
        var typeface = new Typeface(
            !string.IsNullOrEmpty(m.FontFamily) ? new FontFamily(m.FontFamily) : FontFamily.Default,
            m.FontStyle == "Italic" ? FontStyle.Italic : FontStyle.Normal,
            m.FontWeight == "Bold" ? FontWeight.Bold : FontWeight.Normal
        );
        // The text is measured with the same family, style, weight and case used for display. When
        // FontSize is zero or negative, 48 is used. The brush does not affect the size.
        var ft = new FormattedText(displayText, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, m.FontSize > 0 ? m.FontSize : 48, Brushes.White);
        double textWidth = ft.Width;
        double textHeight = ft.Height;
        // Example: text 100 wide, left and right padding 10 each, stroke 2 gives 100 + 20 + 4 =
        // 124.
        double totalWidth = textWidth + padH + strokeExtra;
        double totalHeight = textHeight + padV + strokeExtra;

        var oldBounds = m.Bounds;
        if (m.TextBoxAutoSize == "Width" || m.TextBoxAutoSize == "Both")
        {
            // The anchor decides which edge stays put. "Right" keeps the right edge: old X 50 and
            // width 200 give right edge 250, so new X = 250 - 124 = 126. "Center" keeps the
            // middle: center 150 gives X = 150 - 62 = 88. Any other anchor keeps the left edge.
            if (m.TextBoxAnchor == "Right")
            {
                m.Bounds = new Avalonia.Rect(oldBounds.Right - totalWidth, oldBounds.Y, totalWidth, oldBounds.Height);
            }
            else if (m.TextBoxAnchor == "Center")
            {
                double cx = oldBounds.X + oldBounds.Width / 2;
                m.Bounds = new Avalonia.Rect(cx - totalWidth / 2, oldBounds.Y, totalWidth, oldBounds.Height);
            }
            else
            {
                m.Bounds = new Avalonia.Rect(oldBounds.X, oldBounds.Y, totalWidth, oldBounds.Height);
            }
            // For "Both", oldBounds is refreshed so the height step below builds on the new width
            // and position, not the originals.
            oldBounds = m.Bounds;
        }
        if (m.TextBoxAutoSize == "Height" || m.TextBoxAutoSize == "Both")
        {
            // Height grows or shrinks from the top edge. Y is never moved.
            m.Bounds = new Avalonia.Rect(oldBounds.X, oldBounds.Y, oldBounds.Width, totalHeight);
        }
    }

    private void OpenTickerSettings(ModuleItem m)
    {
        if (m.Type != ModuleType.Ticker) return;
        // The module is remembered in a field because ApplyTickerSettings writes to it instead of
        // the current selection. A later selection change therefore does not redirect the dialog's
        // edits.
        _tickerSettingsModule = m;

        if (_tickerSettingsWindow != null && _tickerSettingsWindow.IsVisible)
        {
            // A reused dialog gets both its current values and its initial values reset, so
            // whatever it restores on cancel matches this module rather than the one it was first
            // opened for.
            _tickerSettingsWindow.UpdateFromModule(m.Text ?? "", m.TextSource, m.FilePath ?? "", m.ScrollSpeed, m.GapSize);
            _tickerSettingsWindow.SetInitialValues(m.Text ?? "", m.TextSource, m.FilePath ?? "", m.ScrollSpeed, m.GapSize);
            _tickerSettingsWindow.Activate();
            return;
        }

        _tickerSettingsWindow = new TickerSettingsWindow();
        // Null text and file path are passed as empty strings. onApply previews changes live, and
        // only onCommit records an undo state.
        _tickerSettingsWindow.Initialize(
            m.Text ?? "", m.TextSource, m.FilePath ?? "", m.ScrollSpeed, m.GapSize,
            onApply: (text, textSource, filePath, speed, gap) =>
            {
                ApplyTickerSettings(text, textSource, filePath, speed, gap);
            },
            onCommit: () =>
            {
                SaveState("TickerSettings OK");
            }
        );

        // Closing clears both the window and its target module, so a late apply after closing
        // returns without touching any module.
        _tickerSettingsWindow.Closed += (s, args) =>
        {
            _tickerSettingsWindow = null;
            _tickerSettingsModule = null;
        };
        _tickerSettingsWindow.Show(this);
    }

    private void ApplyTickerSettings(string text, string textSource, string filePath, double scrollSpeed, double gapSize)
    {
        // If no ticker module is attached (for example, after the dialog closed), nothing happens.
        // No undo state is saved here; the dialog's commit callback handles that.
        var m = _tickerSettingsModule;
        if (m == null) return;
        m.Text = text;
        m.TextSource = textSource;
        m.FilePath = filePath;
        m.ScrollSpeed = scrollSpeed;
        m.GapSize = gapSize;
        RefreshModuleCanvas(m);
        RefreshCanvasZOrder();
    }

    // ============ CLOCK/TIMER SETTINGS ============

    public void OpenClockSettings(ModuleItem? m)
    {
        // Every clock module in every group is listed, not just the selection. With no clock
        // modules, the dialog never opens.
        var clocks = _groups.SelectMany(g => g.Modules).Where(x => x.Type == ModuleType.Clock).ToList();
        if (clocks.Count == 0)
            return;

        // The dialog starts on the passed module if it is a clock with a name. Otherwise it starts
        // on the clock whose name sorts first, ignoring case.
        var initialName = m?.Type == ModuleType.Clock ? m.Name : null;
        if (string.IsNullOrEmpty(initialName))
        {
            var first = clocks.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).First();
            initialName = first.Name;
        }

        // The name match is exact and case-sensitive, so with duplicate names the first clock in
        // group order wins. If no name matches, the first clock in group order is used, which may
        // differ from the alphabetical pick above.
        _clockSettingsModule = clocks.FirstOrDefault(x => x.Name == initialName) ?? clocks[0];

        var entries = clocks.Select(x =>
        {
            // Default target is one hour from now (local time)
            var defaultTarget = DateTime.Now.AddHours(1);
            int y = defaultTarget.Year, mo = defaultTarget.Month, d = defaultTarget.Day, h = defaultTarget.Hour, mi = defaultTarget.Minute, s = defaultTarget.Second;
            // A stored target that is empty or fails invariant-culture parsing silently falls back
            // to the default. The module's own TargetDateTime is not changed here.
            if (!string.IsNullOrEmpty(x.TargetDateTime)
                && DateTime.TryParse(x.TargetDateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            {
                y = dt.Year;
                mo = dt.Month;
                d = dt.Day;
                h = dt.Hour;
                mi = dt.Minute;
                s = dt.Second;
            }

            return new ClockModuleEntry
            {
                Name = x.Name,
                ClockType = x.ClockType,
                Hours = x.CountdownHours,
                Minutes = x.CountdownMinutes,
                Seconds = x.CountdownSeconds,
                TargetYear = y,
                TargetMonth = mo,
                TargetDay = d,
                TargetHour = h,
                TargetMinute = mi,
                TargetSecond = s,
                Format = x.ClockFormat,
                ShowHours = x.ShowHours,
                ZeroPadHours = x.ZeroPadHours,
                AutoStart = x.AutoStart,
                KeepRunning = x.KeepRunningOffAir
            };
        }).ToList();

        // For an open dialog, all entries and callbacks are passed again, so clocks added, removed
        // or renamed since it opened are picked up.
        if (_clockSettingsWindow != null && _clockSettingsWindow.IsVisible)
        {
            _clockSettingsWindow.Initialize(
                entries,
                initialName!,
                ApplyClockSettingsByName,
                () =>
                {
                    SaveState("ClockTimerSettings OK");
                },
                StartClockByName,
                PauseClockByName,
                StopClockByName,
                OnClockModuleSelected);
            _clockSettingsWindow.Activate();
            return;
        }

        _clockSettingsWindow = new ClockTimerSettingsWindow();
        _clockSettingsWindow.Initialize(
            entries,
            initialName!,
            ApplyClockSettingsByName,
            () =>
            {
                SaveState("ClockTimerSettings OK");
            },
            StartClockByName,
            PauseClockByName,
            StopClockByName,
            OnClockModuleSelected
        );

        // Closing clears both the window and the tracked clock module.
        _clockSettingsWindow.Closed += (s, args) =>
        {
            _clockSettingsWindow = null;
            _clockSettingsModule = null;
        };
        _clockSettingsWindow.Show(this);
    }

    /// <summary>
    /// When this template is open in the editor, apply external clock changes
    /// to <see cref="ModuleItem"/>s and canvas.
    /// </summary>
    public void ApplyExternalClockChanges(string? templatePath, IReadOnlyList<SelreNia.Models.ClockElement> clocks)
    {
        // Changes are applied only when the editor has a file open and the given path resolves to
        // the same file, compared case-insensitively after full-path normalization.
        if (string.IsNullOrEmpty(_currentFilePath) || string.IsNullOrEmpty(templatePath))
            return;
        try
        {
            if (!string.Equals(
                    Path.GetFullPath(_currentFilePath),
                    Path.GetFullPath(templatePath),
                    StringComparison.OrdinalIgnoreCase))
                return;
        }
        catch
        {
            // If either path is malformed and GetFullPath throws, the change is treated as
            // belonging to another template and ignored.
            return;
        }

        bool any = false;
        foreach (var ck in clocks)
        {
            // Clocks are matched by name, taking the first clock module with that name. Names with
            // no matching module are skipped, not created.
            var m = _groups.SelectMany(g => g.Modules)
                .FirstOrDefault(x => x.Type == ModuleType.Clock && x.Name == ck.Name);
            if (m == null)
                continue;

            m.ClockType = ck.ClockType;
            m.CountdownHours = ck.CountdownHours;
            m.CountdownMinutes = ck.CountdownMinutes;
            m.CountdownSeconds = ck.CountdownSeconds;
            m.TargetDateTime = ck.TargetDateTime;
            m.ClockFormat = ck.ClockFormat;
            m.ShowHours = ck.ShowHours;
            m.ZeroPadHours = ck.ZeroPadHours;
            m.AutoStart = ck.AutoStart;
            m.KeepRunningOffAir = ck.KeepRunningOffAir;
            RefreshModuleCanvas(m);
            any = true;
        }

        // The canvas order is refreshed once at the end, and only if at least one module was
        // updated.
        if (any)
            RefreshCanvasZOrder();
    }

    /// <summary>
    /// This runs when a clock is picked in the settings dialog. It points `_clockSettingsModule` at
    /// the clock with that exact name and keeps the previous module if none matches.
    /// </summary>
    private void OnClockModuleSelected(string name)
    {
        var m = _groups.SelectMany(g => g.Modules).FirstOrDefault(x => x.Type == ModuleType.Clock && x.Name == name);
        if (m != null)
        {
            _clockSettingsModule = m;
        }
    }
}
