/*
 * Builds the Avalonia control that draws one template module on the editor canvas, with a separate
 * layout for each module type: text, scrolling ticker, live clock, table or chart placeholder,
 * basic shapes and images. Each branch reads the module's bounds and its fill and stroke data,
 * wraps its content in containers sized to those bounds, and stores the result in a local element.
 * Shapes and images get an extra Border tagged "fx-wrapper", which is handed to
 * ApplyModuleEffects. The result is then positioned at the module's X and Y, and modules that
 * SupportsTextShadow accepts are wrapped once more for ApplyTextShadowToCanvasElement. Ticker and
 * clock previews animate through dispatcher timers that run only while their container is attached
 * to the visual tree.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class TemplateEditorWindow : Window
{
    /// <summary>
    /// Returns a newly built control for the module, already positioned with Canvas.Left and
    /// Canvas.Top. The switch has no default branch, so a module type that matches none of the
    /// cases returns null.
    /// </summary>
    private Control CreateCanvasElement(ModuleItem module)
    {
        var bounds = module.Bounds;
        var fillBrush = CreateBrushFromData(module.Fill);
        var strokeBrush = CreateBrushFromData(module.Stroke);
        var thickness = module.Stroke.StrokeThickness;
        // A thickness of zero or less counts as no stroke; the shape branches then pass a null
        // border or stroke brush.
        var hasStroke = thickness > 0;

        Control? element = null;

        switch (module.Type)
        {
            case ModuleType.Text:
                // Any TextAlign other than the exact strings "Left" or "Right", including null,
                // centers the text; VerticalAlign below falls back to Center in the same way.
                var textAlignment = module.TextAlign switch
                {
                    "Left" => TextAlignment.Left,
                    "Right" => TextAlignment.Right,
                    _ => TextAlignment.Center
                };

                var verticalAlignment = module.VerticalAlign switch
                {
                    "Top" => VerticalAlignment.Top,
                    "Bottom" => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Center
                };

                // A font size of zero or less falls back to 48, and a null or empty family uses
                // the platform default font.
                var fontSize = module.FontSize > 0 ? module.FontSize : 48;
                var fontFamily = !string.IsNullOrEmpty(module.FontFamily)
                    ? new Avalonia.Media.FontFamily(module.FontFamily)
                    : Avalonia.Media.FontFamily.Default;
                // Only the exact values "Bold" and "Italic" select those variants; any other
                // string gives the normal weight or style.
                var fontWeight = module.FontWeight == "Bold" ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal;
                var fontStyle = module.FontStyle == "Italic" ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal;
                // Only the exact value "NoWrap" turns wrapping off; every other value, including
                // null, wraps.
                var textWrap = module.TextWordWrapping == "NoWrap" ? TextWrapping.NoWrap : TextWrapping.Wrap;

                // A null text shows the literal "Text". Uppercase uses invariant rules, so the
                // result does not depend on the current culture.
                var text = module.Text ?? "Text";
                if (module.TextTransform == "Uppercase")
                {
                    text = text.ToUpperInvariant();
                }

                // Any TextBoxAutoSize other than "None" turns on the text box, so its four padding
                // values apply and it may draw a background. With "None" the padding is zero and
                // no background is drawn, whatever the TextBoxBackground settings hold.
                var autoSizeActive = module.TextBoxAutoSize != "None";
                var textPadding = autoSizeActive
                    ? new Thickness(
                        module.TextBoxPaddingLeft,
                        module.TextBoxPaddingTop,
                        module.TextBoxPaddingRight,
                        module.TextBoxPaddingBottom)
                    : new Thickness(0);

                // A background is drawn when the box is active and either its color string differs
                // from the one compared here, its brush type is not SolidColor, or it has a
                // stroke. Padding alone only switches the container from a Grid or Canvas to a
                // Border.
                var hasTextBackground = autoSizeActive &&
                    (module.TextBoxBackground.Color != "#00000000" ||
                     module.TextBoxBackground.Type != "SolidColor" ||
                     module.TextBoxStrokeThickness > 0);

                var hasTextPadding = autoSizeActive &&
                    (textPadding.Left > 0 || textPadding.Top > 0 || textPadding.Right > 0 || textPadding.Bottom > 0);

                // With word wrap disabled, the actual layout box must follow the rendered
                // text so manually inserted spaces keep their visible width onscreen.
                var textBlockWidth = textWrap == TextWrapping.NoWrap
                    ? double.NaN
                    : bounds.Width;

                // For right-aligned text, trailing whitespace is trimmed from each line so that
                // spaces at a line's end do not push its visible glyphs away from the right edge.
                // For example, "Price  \nTotal" becomes "Price\nTotal". Left and centered text
                // keep the string unchanged.
                var textForAlignment = textAlignment == TextAlignment.Right
                    ? string.Join("\n", text.Split('\n').Select(line => line.TrimEnd()))
                    : text;

                // The alignment is applied twice: as TextAlignment, for the lines inside the
                // block, and as HorizontalAlignment, for where the block itself sits when its
                // width is automatic.
                var textBlock = new TextBlock
                {
                    Text = textForAlignment,
                    FontSize = fontSize,
                    FontFamily = fontFamily,
                    FontWeight = fontWeight,
                    FontStyle = fontStyle,
                    Foreground = fillBrush,
                    TextWrapping = textWrap,
                    TextAlignment = textAlignment,
                    Width = textBlockWidth,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    VerticalAlignment = verticalAlignment,
                    HorizontalAlignment = textAlignment == TextAlignment.Right
                        ? HorizontalAlignment.Right
                        : textAlignment == TextAlignment.Left
                            ? HorizontalAlignment.Left
                            : HorizontalAlignment.Center
                };

                IBrush? textBackgroundBrush = null;
                IBrush? textBackgroundStrokeBrush = null;

                if (hasTextBackground)
                {
                    // The stroke brush is built only when the box stroke thickness is positive;
                    // otherwise BorderBrush stays null.
                    textBackgroundBrush = CreateBrushFromData(module.TextBoxBackground);
                    if (module.TextBoxStrokeThickness > 0)
                    {
                        textBackgroundStrokeBrush = CreateBrushFromData(module.TextBoxStroke);
                    }
                }

                // Shrink mode puts the text in a Viewbox with DownOnly. Text larger than the box
                // is scaled down uniformly until it fits, while text that already fits keeps its
                // size and is never enlarged.
                if (module.AutoSize == "Shrink")
                {
                    var viewbox = new Avalonia.Controls.Viewbox
                    {
                        Child = textBlock,
                        Stretch = Stretch.Uniform,
                        StretchDirection = StretchDirection.DownOnly,
                        HorizontalAlignment = module.TextAlign switch
                        {
                            "Left" => HorizontalAlignment.Left,
                            "Right" => HorizontalAlignment.Right,
                            _ => HorizontalAlignment.Center
                        },
                        VerticalAlignment = verticalAlignment
                    };

                    if (hasTextBackground || hasTextPadding)
                    {
                        // Background, border and padding come from the text-box settings, and
                        // ClipToBounds keeps any overflow inside the module's bounds.
                        // BorderThickness and CornerRadius are set even when no brush is, so an
                        // invisible border still takes up its thickness in the layout.
                        var container = new Border
                        {
                            Child = viewbox,
                            Width = bounds.Width,
                            Height = bounds.Height,
                            Background = hasTextBackground ? textBackgroundBrush : null,
                            BorderBrush = hasTextBackground ? textBackgroundStrokeBrush : null,
                            BorderThickness = new Thickness(module.TextBoxStrokeThickness),
                            CornerRadius = new CornerRadius(module.TextBoxCornerRadius),
                            Padding = textPadding,
                            ClipToBounds = true
                        };
                        element = container;
                    }
                    else
                    {
                        // Without a background or padding, a plain Grid is enough to size and clip
                        // the Viewbox.
                        var container = new Grid
                        {
                            Width = bounds.Width,
                            Height = bounds.Height,
                            ClipToBounds = true
                        };
                        container.Children.Add(viewbox);
                        element = container;
                    }
                }
                else
                {
                    // Without Shrink, the TextBlock is shown at its own font size, and anything
                    // that passes the bounds is clipped by the container.
                    Control contentControl = textBlock;

                    if (hasTextBackground || hasTextPadding)
                    {
                        var container = new Border
                        {
                            Child = contentControl,
                            Width = bounds.Width,
                            Height = bounds.Height,
                            Background = hasTextBackground ? textBackgroundBrush : null,
                            BorderBrush = hasTextBackground ? textBackgroundStrokeBrush : null,
                            BorderThickness = new Thickness(module.TextBoxStrokeThickness),
                            CornerRadius = new CornerRadius(module.TextBoxCornerRadius),
                            Padding = textPadding,
                            ClipToBounds = true
                        };
                        element = container;
                    }
                    else
                    {
                        // This case uses a Canvas, which gives its children no alignment from
                        // layout, so the TextBlock's offsets are computed by hand below.
                        var container = new Canvas
                        {
                            Width = bounds.Width,
                            Height = bounds.Height,
                            ClipToBounds = true
                        };

                        // Only in this Canvas path, with a linear gradient and no wrapping, is the
                        // foreground replaced. The new brush is the one CreateClippedGradientBrush
                        // builds from the fill and the box width, instead of the brush made
                        // directly from the fill data.
                        if (module.Fill.Type == "LinearGradient" && textWrap == TextWrapping.NoWrap)
                        {
                            var offsetBrush = CreateClippedGradientBrush(module.Fill, bounds.Width);
                            textBlock.Foreground = offsetBrush;
                        }

                        // Manually vertically align since we're not using layout
                        var typeface = new Avalonia.Media.Typeface(
                            fontFamily,
                            fontStyle,
                            fontWeight,
                            FontStretch.Normal);
                        // FormattedText repeats the TextBlock's text, font and wrap width so the
                        // text height can be measured without a layout pass. The white brush is
                        // only required by the constructor and does not affect the measurement.
                        // Without wrapping, MaxTextWidth is effectively unlimited, so each line
                        // keeps its full width.
                        var formattedText = new Avalonia.Media.FormattedText(
                            textBlock.Text ?? "",
                            CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            typeface,
                            fontSize,
                            Brushes.White)
                        {
                            MaxTextWidth = textWrap == TextWrapping.NoWrap
                                ? double.MaxValue
                                : bounds.Width
                        };

                        // Worked example: with a box 100 high and text 60 high, Center gives a top
                        // of 20 and Bottom gives 40. Text taller than the box gets a negative top,
                        // and the clipping Canvas cuts it off at both ends.
                        var textHeight = formattedText.Height;
                        var textTop = 0.0;
                        if (verticalAlignment == VerticalAlignment.Center)
                            textTop = (bounds.Height - textHeight) / 2;
                        else if (verticalAlignment == VerticalAlignment.Bottom)
                            textTop = bounds.Height - textHeight;

                        // An auto-width TextBlock is placed horizontally by hand as well.
                        var textLeft = 0.0;
                        // Left alignment needs no offset. For right-aligned or centered no-wrap
                        // text, the block is measured with unlimited space to get its natural
                        // width: in a box 400 wide, text 250 wide starts at 150 for Right and at
                        // 75 for Center. Wrapped text already has the box width, so its
                        // TextAlignment places the lines.
                        if (textWrap == TextWrapping.NoWrap && textAlignment != TextAlignment.Left)
                        {
                            textBlock.Measure(Size.Infinity);
                            var textWidth = textBlock.DesiredSize.Width;
                            textLeft = textAlignment == TextAlignment.Right
                                ? bounds.Width - textWidth
                                : (bounds.Width - textWidth) / 2;
                        }

                        // Here contentControl is the same TextBlock, positioned with the offsets
                        // computed above.
                        Canvas.SetLeft(contentControl, textLeft);
                        Canvas.SetTop(contentControl, textTop);
                        container.Children.Add(contentControl);

                        element = container;
                    }
                }

                break;

            // The ticker shows one line of text scrolling from right to left in an endless loop,
            // built from two identical copies on a sliding inner canvas.
            case ModuleType.Ticker:
                var tickerFontWeight = module.FontWeight == "Bold" ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal;
                var tickerFontStyle = module.FontStyle == "Italic" ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal;
                var tickerFontFamily = !string.IsNullOrEmpty(module.FontFamily)
                    ? new Avalonia.Media.FontFamily(module.FontFamily)
                    : Avalonia.Media.FontFamily.Default;
                var tickerFontSize = module.FontSize > 0 ? module.FontSize : 48;
                var tickerText = module.Text ?? "VU Titler - Professional Title & SlideShow Overlay System - titler-overlay.example";
                // With TextSource "File", the preview does not read that source and shows a fixed
                // explanatory sentence instead. A null text falls back to a built-in placeholder
                // line.
                if (module.TextSource == "File")
                {
                    tickerText = "The text comes from an external source.";
                }

                if (module.TextTransform == "Uppercase")
                {
                    tickerText = tickerText.ToUpperInvariant();
                }

                // Every kind of line break becomes a space, so the ticker is always a single line.
                // "\r\n" is replaced first, so it yields one space instead of two.
                tickerText = tickerText.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");

                var tickerTypeface = new Avalonia.Media.Typeface(tickerFontFamily, tickerFontStyle, tickerFontWeight, FontStretch.Normal);
                // An empty text is measured as a single space, so the height is still that of one
                // line. The width is floored at 1, so the loop math below never works with zero.
                var tickerFormatted = new Avalonia.Media.FormattedText(
                    string.IsNullOrEmpty(tickerText) ? " " : tickerText,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    tickerTypeface,
                    tickerFontSize,
                    Brushes.White);
                var tickerTextWidth = Math.Max(1, tickerFormatted.Width);
                var tickerTextHeight = tickerFormatted.Height;
                var tickerGap = Math.Max(0, module.GapSize);
                // One loop period is the text width plus the gap, but never less than the box
                // width plus the gap, so the second copy starts off screen. Example: text 300
                // wide, a gap of 50 and a box 800 wide give max(350, 850) = 850. The inner canvas
                // is then 1700 wide and the second copy starts at 850. A negative GapSize counts
                // as zero.
                var tickerLoop = Math.Max(tickerTextWidth + tickerGap, bounds.Width + tickerGap);

                bool tickerFgIsGradient = module.Fill.Type == "LinearGradient";
                // A gradient foreground is sized to the measured text width, so each copy shows
                // the whole gradient; a missing fill brush falls back to white.
                IBrush? tickerFg = tickerFgIsGradient
                    ? CreateClippedGradientBrush(module.Fill, tickerTextWidth)
                    : (fillBrush ?? Brushes.White);

                var tickerYOffset = 0.0;
                var tickerVertAlign = module.VerticalAlign switch
                {
                    "Top" => VerticalAlignment.Top,
                    "Bottom" => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Center
                };
                // The vertical offset follows the same rule as for text, centered by default. For
                // example, a box 80 high with text 50 high gives 15 for Center and 30 for Bottom.
                if (tickerVertAlign == VerticalAlignment.Center) tickerYOffset = (bounds.Height - tickerTextHeight) / 2;
                else if (tickerVertAlign == VerticalAlignment.Bottom) tickerYOffset = bounds.Height - tickerTextHeight;

                // The two copies share one brush and the same settings; they differ only in their
                // horizontal offset.
                var tickerCopy1 = new TextBlock
                {
                    Text = tickerText,
                    FontSize = tickerFontSize,
                    FontFamily = tickerFontFamily,
                    FontWeight = tickerFontWeight,
                    FontStyle = tickerFontStyle,
                    Foreground = tickerFg,
                    TextWrapping = TextWrapping.NoWrap
                };

                var tickerCopy2 = new TextBlock
                {
                    Text = tickerText,
                    FontSize = tickerFontSize,
                    FontFamily = tickerFontFamily,
                    FontWeight = tickerFontWeight,
                    FontStyle = tickerFontStyle,
                    Foreground = tickerFg,
                    TextWrapping = TextWrapping.NoWrap
                };

                // The inner canvas does not clip, so both copies are still drawn as it slides. The
                // outer canvas, sized to the module, does the clipping.
                var tickerInner = new Canvas
                {
                    Width = tickerLoop * 2,
                    Height = bounds.Height,
                    ClipToBounds = false
                };

                Canvas.SetLeft(tickerCopy1, 0);
                Canvas.SetTop(tickerCopy1, tickerYOffset);
                Canvas.SetLeft(tickerCopy2, tickerLoop);
                Canvas.SetTop(tickerCopy2, tickerYOffset);
                tickerInner.Children.Add(tickerCopy1);
                tickerInner.Children.Add(tickerCopy2);

                var tickerOuter = new Canvas
                {
                    Width = bounds.Width,
                    Height = bounds.Height,
                    ClipToBounds = true
                };
                Canvas.SetLeft(tickerInner, 0);
                Canvas.SetTop(tickerInner, 0);
                tickerOuter.Children.Add(tickerInner);

                // Speeds below 1 are raised to 1. The distance is applied per tick at about 60
                // ticks a second, so a speed of 120 moves 2 pixels a tick. The actual speed
                // therefore follows how often the timer really fires, not the elapsed time.
                var tickerPerSecond = module.ScrollSpeed < 1 ? 1.0 : module.ScrollSpeed;
                var tickerPxPerFrame = tickerPerSecond / 60.0;
                var tickerPos = 0.0;

                var tickerTimer = new Avalonia.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(1000.0 / 60.0)
                };
                // Each tick moves the inner canvas left. After it has moved one full loop period,
                // the position jumps back by that period. At that moment the second copy sits
                // exactly where the first one began, so the jump is not visible. With a period of
                // 850 and 2 pixels a tick, a position of -850 becomes 0.
                tickerTimer.Tick += (_, _) =>
                {
                    tickerPos -= tickerPxPerFrame;
                    if (tickerPos <= -tickerLoop)
                    {
                        tickerPos += tickerLoop;
                    }
                    Canvas.SetLeft(tickerInner, tickerPos);
                };

                // The timer and tickerPos are captured by these handlers. A ticker removed from
                // the visual tree stops ticking, and one attached again resumes from its last
                // position.
                tickerOuter.AttachedToVisualTree += (_, _) => tickerTimer.Start();
                tickerOuter.DetachedFromVisualTree += (_, _) => tickerTimer.Stop();

                element = tickerOuter;
                break;

            case ModuleType.Clock:
                var clockFontWeight = module.FontWeight == "Bold" ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal;
                var clockFontStyle = module.FontStyle == "Italic" ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal;
                var clockFontFamily = !string.IsNullOrEmpty(module.FontFamily)
                    ? new Avalonia.Media.FontFamily(module.FontFamily)
                    : Avalonia.Media.FontFamily.Default;
                var clockFontSize = module.FontSize > 0 ? module.FontSize : 48;

                var clockTextAlign = module.TextAlign switch
                {
                    "Left" => TextAlignment.Left,
                    "Right" => TextAlignment.Right,
                    _ => TextAlignment.Center
                };

                // The clock's horizontal and vertical alignment fall back to Center in the same
                // way as for text.
                var clockVertAlign = module.VerticalAlign switch
                {
                    "Top" => VerticalAlignment.Top,
                    "Bottom" => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Center
                };

                // The first text comes from ClockTextFormatter, so the block is filled before the
                // first one-second tick.
                var initialClock = ClockTextFormatter.FormatClockText(module);

                IBrush? clockFg;
                // For a gradient fill, the width is measured once from that initial text and used
                // to size the brush. The gradient keeps this width here even if later text is
                // longer or shorter.
                if (module.Fill.Type == "LinearGradient")
                {
                    var measureTypeface = new Avalonia.Media.Typeface(clockFontFamily, clockFontStyle, clockFontWeight, FontStretch.Normal);
                    var measure = new Avalonia.Media.FormattedText(
                        string.IsNullOrEmpty(initialClock) ? " " : initialClock,
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        measureTypeface,
                        clockFontSize,
                        Brushes.White);
                    var lockedWidth = Math.Max(1, measure.Width);
                    clockFg = CreateClippedGradientBrush(module.Fill, lockedWidth);
                }
                else
                {
                    clockFg = fillBrush ?? Brushes.White;
                }

                // Automatic width without wrapping gives the TextBlock its text's natural width;
                // the Grid then places it with the alignments set here and clips it to the bounds.
                var clockTextBlock = new TextBlock
                {
                    Text = initialClock,
                    FontSize = clockFontSize,
                    FontFamily = clockFontFamily,
                    FontWeight = clockFontWeight,
                    FontStyle = clockFontStyle,
                    Foreground = clockFg,
                    TextWrapping = TextWrapping.NoWrap,
                    TextAlignment = clockTextAlign,
                    Width = double.NaN,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    VerticalAlignment = clockVertAlign,
                    HorizontalAlignment = clockTextAlign == TextAlignment.Right
                        ? HorizontalAlignment.Right
                        : clockTextAlign == TextAlignment.Left
                            ? HorizontalAlignment.Left
                            : HorizontalAlignment.Center
                };

                var clockContainer = new Grid
                {
                    Width = bounds.Width,
                    Height = bounds.Height,
                    ClipToBounds = true
                };
                clockContainer.Children.Add(clockTextBlock);

                // The preview keeps the running counters the formatter writes between ticks. Like
                // the ticker, the clock ticks only while attached to the visual tree.
                var clockPreview = new ClockPreview
                {
                    Module = module,
                    Bounds = bounds,
                    FontSize = clockFontSize,
                    TextBlock = clockTextBlock,
                    FontFamily = clockFontFamily,
                    FontStyle = clockFontStyle,
                    FontWeight = clockFontWeight,
                    BaselineUtc = new[] { DateTime.UtcNow },
                    SecondsCounted = new[] { 0 },
                    PausedRemaining = new[] { -1 },
                    PausedStopwatch = new[] { -1 },
                    Timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }
                };
                // Tick, attach and detach are all routed to the preview object, which holds the
                // timer and the clock state. Its counters are one-element arrays, so the single
                // value can be changed in place through the array reference. BaselineUtc starts at
                // the current UTC time, and both paused values start at -1.
                clockPreview.Timer.Tick += clockPreview.OnTick;
                clockContainer.AttachedToVisualTree += clockPreview.OnAttached;
                clockContainer.DetachedFromVisualTree += clockPreview.OnDetached;

                element = clockContainer;
                break;

            case ModuleType.Table:
                // A table with zero or fewer rows or columns gets a colored placeholder background
                // and a label; otherwise the container is transparent. In both cases a dashed
                // outline (4 on, 4 off) is drawn over the full bounds.
                var emptyTable = module.TableRows <= 0 || module.TableColumns <= 0;
                var tableContainer = new Grid
                {
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Background = emptyTable
                        ? new SolidColorBrush(Color.Parse("#FF0048D8"))
                        : Brushes.Transparent,
                    ClipToBounds = true
                };
                if (emptyTable)
                {
                    // The label size is a fifth of the shorter side, kept between 10 and 48. A 300
                    // by 120 module gives 24; a 30 by 30 module gives 6, which is raised to 10.
                    tableContainer.Children.Add(new TextBlock
                    {
                        Text = "Empty table",
                        Foreground = Brushes.White,
                        FontSize = Math.Clamp(Math.Min(bounds.Width, bounds.Height) / 5, 10, 48),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                }
                tableContainer.Children.Add(new Rectangle
                {
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Stroke = new SolidColorBrush(Color.Parse("#FFCDD6F4")),
                    StrokeThickness = 1,
                    StrokeDashArray = new AvaloniaList<double> { 4, 4 },
                    Fill = Brushes.Transparent
                });
                element = tableContainer;
                break;

            case ModuleType.Chart:
                // BuildChartSpec decides whether there is data. With data, a ChartView fills the
                // grid; without it, the same placeholder background, label and dashed outline as
                // for an empty table are shown.
                var chartSpec = BuildChartSpec(module);
                var chartContainer = new Grid
                {
                    Width = bounds.Width,
                    Height = bounds.Height,
                    ClipToBounds = true
                };
                if (chartSpec.HasData)
                {
                    chartContainer.Children.Add(new SelreNia.Controls.ChartView(chartSpec));
                }
                else
                {
                    chartContainer.Background = new SolidColorBrush(Color.Parse("#FF0048D8"));
                    chartContainer.Children.Add(new TextBlock
                    {
                        Text = "Empty chart",
                        Foreground = Brushes.White,
                        FontSize = Math.Clamp(Math.Min(bounds.Width, bounds.Height) / 5, 10, 48),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    chartContainer.Children.Add(new Rectangle
                    {
                        Width = bounds.Width,
                        Height = bounds.Height,
                        Stroke = new SolidColorBrush(Color.Parse("#FFCDD6F4")),
                        StrokeThickness = 1,
                        StrokeDashArray = new AvaloniaList<double> { 4, 4 },
                        Fill = Brushes.Transparent
                    });
                }
                element = chartContainer;
                break;

            case ModuleType.Rectangle:
                // The corner radii follow the CornerRadius order: top-left, top-right,
                // bottom-right, bottom-left. Setting RenderTransformOrigin to the center makes any
                // render transform on the inner border act around its middle.
                var borderRect = new Border
                {
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Background = fillBrush,
                    BorderBrush = hasStroke ? strokeBrush : null,
                    BorderThickness = new Thickness(thickness),
                    CornerRadius = new CornerRadius(
                        module.CornerRadiusTopLeft,
                        module.CornerRadiusTopRight,
                        module.CornerRadiusBottomRight,
                        module.CornerRadiusBottomLeft),
                    RenderTransformOrigin = RelativePoint.Center
                };
                // The rectangle is wrapped in a non-clipping Border tagged "fx-wrapper", and
                // ApplyModuleEffects works on that wrapper instead of on the shape. The ellipse,
                // triangle and image branches follow the same pattern.
                var rectFxParent = new Border
                {
                    Child = borderRect,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    ClipToBounds = false,
                    Tag = "fx-wrapper"
                };
                ApplyModuleEffects(rectFxParent, module);
                element = rectFxParent;
                break;

            case ModuleType.Ellipse:
                var ellipse = new Canvas
                {
                    Width = bounds.Width,
                    Height = bounds.Height,
                    ClipToBounds = false
                };

                // The ellipse is made smaller by the stroke thickness and offset by half of it, so
                // it sits centered in the canvas. For a 100 by 60 module with a stroke of 4, the
                // ellipse is 96 by 56 and placed at (2, 2).
                var innerEllipse = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = bounds.Width - thickness,
                    Height = bounds.Height - thickness,
                    Fill = fillBrush,
                    Stroke = hasStroke ? strokeBrush : null,
                    StrokeThickness = thickness
                };

                Canvas.SetLeft(innerEllipse, thickness / 2);
                Canvas.SetTop(innerEllipse, thickness / 2);
                ellipse.Children.Add(innerEllipse);
                element = ellipse;
                var ellipseFxParent = new Border
                {
                    Child = element,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    ClipToBounds = false,
                    Tag = "fx-wrapper"
                };
                ApplyModuleEffects(ellipseFxParent, module);
                element = ellipseFxParent;
                break;

            case ModuleType.Triangle:
                // The triangle outline comes from CreateTriangleGeometry for the full width and
                // height, and the Path draws it without any extra offset.
                var trianglePath = new Path
                {
                    Data = CreateTriangleGeometry(bounds.Width, bounds.Height),
                    Fill = fillBrush,
                    Stroke = hasStroke ? strokeBrush : null,
                    StrokeThickness = thickness
                };
                var triangleFxParent = new Border
                {
                    Child = trianglePath,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    ClipToBounds = false,
                    Tag = "fx-wrapper"
                };
                ApplyModuleEffects(triangleFxParent, module);
                element = triangleFxParent;
                break;

            case ModuleType.Image:
                Control? imageContent;
                // With a loaded bitmap, ImageAlign chooses the placement; without one, a picture
                // glyph is shown on the fill color.
                if (module.ImageBitmap is not null)
                {
                    var avaloniaImage = new Avalonia.Controls.Image
                    {
                        Source = module.ImageBitmap
                    };
                    switch (module.ImageAlign)
                    {
                        // Center keeps the image at its natural size in the middle of the border.
                        // Fit scales it uniformly to fit while keeping its aspect ratio.
                        case "Center":
                            avaloniaImage.Stretch = Stretch.None;
                            avaloniaImage.HorizontalAlignment = HorizontalAlignment.Center;
                            avaloniaImage.VerticalAlignment = VerticalAlignment.Center;
                            imageContent = avaloniaImage;
                            break;
                        case "Fit":
                            avaloniaImage.Stretch = Stretch.Uniform;
                            avaloniaImage.HorizontalAlignment = HorizontalAlignment.Center;
                            avaloniaImage.VerticalAlignment = VerticalAlignment.Center;
                            imageContent = avaloniaImage;
                            break;
                        // BottomLeft places the image at natural size with its bottom edge on the
                        // box's bottom edge. A bitmap 150 high in a box 200 high sits at a top of
                        // 50; one 300 high sits at -100, and the clip shows only its lower part.
                        case "BottomLeft":
                            avaloniaImage.Stretch = Stretch.None;
                            var bottomLeftCanvas = new Canvas
                            {
                                Width = bounds.Width,
                                Height = bounds.Height,
                                ClipToBounds = true
                            };
                            Canvas.SetLeft(avaloniaImage, 0);
                            var bsh = module.ImageBitmap.Size.Height;
                            Canvas.SetTop(avaloniaImage, bounds.Height - bsh);
                            bottomLeftCanvas.Children.Add(avaloniaImage);
                            imageContent = bottomLeftCanvas;
                            break;
                        // Any other value, including null, puts the natural-size image in the
                        // top-left corner and clips whatever extends past the bounds.
                        default:
                            avaloniaImage.Stretch = Stretch.None;
                            var defaultCanvas = new Canvas
                            {
                                Width = bounds.Width,
                                Height = bounds.Height,
                                ClipToBounds = true
                            };
                            Canvas.SetLeft(avaloniaImage, 0);
                            Canvas.SetTop(avaloniaImage, 0);
                            defaultCanvas.Children.Add(avaloniaImage);
                            imageContent = defaultCanvas;
                            break;
                    }
                }
                else
                {
                    // The glyph's font size is half the shorter side of the bounds.
                    var fallbackText = new TextBlock
                    {
                        Text = "🖼",
                        FontSize = Math.Min(bounds.Width, bounds.Height) / 2,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    imageContent = fallbackText;
                }

                // The fill color shows only when there is no bitmap; with a bitmap the background
                // is transparent.
                var imageBorder = new Border
                {
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Background = module.ImageBitmap is not null ? Brushes.Transparent : fillBrush,
                    ClipToBounds = true,
                    Child = imageContent
                };

                Control imageOuter = imageBorder;
                // A stroke adds a frame that is larger by the thickness on every side and pulled
                // back by an equal negative margin, so the frame lies outside the image area. With
                // a thickness of 3 and a 200 by 100 module, the frame is 206 by 106 and starts at
                // (-3, -3) relative to the wrapper, which does not clip it.
                if (hasStroke)
                {
                    var outerBorder = new Border
                    {
                        Width = bounds.Width + thickness * 2,
                        Height = bounds.Height + thickness * 2,
                        BorderBrush = strokeBrush,
                        BorderThickness = new Thickness(thickness),
                        Margin = new Thickness(-thickness),
                        Child = imageOuter
                    };
                    imageOuter = outerBorder;
                }

                // Apply shared effects via a wrapper Border.
                var imageFxParent = new Border
                {
                    Child = imageOuter,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    ClipToBounds = false,
                    Tag = "fx-wrapper"
                };
                ApplyModuleEffects(imageFxParent, module);
                element = imageFxParent;
                break;
        }

        // Attached Canvas offsets take effect only when the parent is a Canvas. A null element,
        // from an unmatched type, is skipped here and by the wrapping below.
        if (element != null)
        {
            Canvas.SetLeft(element, bounds.X);
            Canvas.SetTop(element, bounds.Y);
        }

        // Modules that support a text shadow are wrapped in an outer Border
        // carrying the "text-fx-wrapper" tag, and the shadow is applied to it.
        if (element is not null && SupportsTextShadow(module))
        {
            // The wrapper takes the same size and offsets. Once the element is inside this Border,
            // its own Canvas offsets are no longer read, and the wrapper is what the canvas
            // positions. The shadow is applied after wrapping, so ApplyTextShadowToCanvasElement
            // receives the tagged wrapper.
            var textWrapper = new Border
            {
                Width = bounds.Width,
                Height = bounds.Height,
                ClipToBounds = false,
                Child = element,
                Tag = "text-fx-wrapper"
            };
            Canvas.SetLeft(textWrapper, bounds.X);
            Canvas.SetTop(textWrapper, bounds.Y);
            element = textWrapper;
            ApplyTextShadowToCanvasElement(element, module);
        }

        return element;
    }
}
