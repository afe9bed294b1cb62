/*
 * Shows and edits the layout and look of a text box: auto-size mode, anchor, four paddings, a
 * background brush, corner radius, and a stroke brush with its thickness. Initialize fills the
 * controls and stores the callbacks. Each later edit goes through ApplyChanges, which reads every
 * control and the two brush fields and passes them to the apply callback at once, so the caller
 * sees changes live. OK applies once more and then calls the commit callback. Colors are picked in
 * a dialog built in code from a generated HSV palette, RGBA sliders and a hex box, and gradients
 * are edited in a separate editor window.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using SelreNia.Models;

namespace SelreNia.Views
{
    public partial class TextBoxSettingsWindow : Window
    {
        /// <summary>
        /// Receives, in order, auto-size tag, anchor tag, padding top, right, bottom and left,
        /// background brush, corner radius, stroke brush and stroke thickness; ApplyChanges is its
        /// only caller.
        /// </summary>
        private Action<string, string, double, double, double, double, BrushData, double, BrushData, double>? _onApply;
        private Action? _onCommit;
        /// <summary>
        /// Starts as fully transparent ARGB so the previews and Color.Parse have a valid value
        /// before Initialize runs.
        /// </summary>
        private BrushData _background = new BrushData { Color = "#00000000" };
        private BrushData _stroke = new BrushData { Color = "#00000000" };
        /// <summary>
        /// True while code is filling the controls, so change events raised by those writes do not
        /// push half-set values through _onApply.
        /// </summary>
        private bool _isInitializing = false;

        public TextBoxSettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must be called before the window is shown, because it stores the callbacks that every
        /// later edit and the OK button use. Callers' brushes are cloned so later edits here never
        /// change the objects they passed in.
        /// </summary>
        public void Initialize(string autoSize, string anchor, double paddingTop, double paddingRight,
            double paddingBottom, double paddingLeft, BrushData background, double cornerRadius,
            BrushData stroke, double strokeThickness,
            Action<string, string, double, double, double, double, BrushData, double, BrushData, double>? onApply = null,
            Action? onCommit = null)
        {
            _isInitializing = true;

            _onApply = onApply;
            _onCommit = onCommit;
            _background = CloneBrushData(background);
            _stroke = CloneBrushData(stroke);

            // Set ComboBox selection
            for (int i = 0; i < CbAutoSize.Items.Count; i++)
            {
                // Items are matched by their Tag text, not their display text; for example an
                // autoSize of "None" selects the item whose Tag is "None".
                if (CbAutoSize.Items[i] is ComboBoxItem item && item.Tag?.ToString() == autoSize)
                {
                    CbAutoSize.SelectedIndex = i;
                    break;
                }
            }
            // An unmatched or empty tag falls back to the first item, so ApplyChanges always finds
            // a selection.
            if (CbAutoSize.SelectedIndex < 0) CbAutoSize.SelectedIndex = 0;

            for (int i = 0; i < CbAnchor.Items.Count; i++)
            {
                if (CbAnchor.Items[i] is ComboBoxItem item && item.Tag?.ToString() == anchor)
                {
                    CbAnchor.SelectedIndex = i;
                    break;
                }
            }
            if (CbAnchor.SelectedIndex < 0) CbAnchor.SelectedIndex = 0;

            // A double that is NaN, infinite or too large for decimal makes these casts throw
            // OverflowException.
            NudPaddingTop.Value = (decimal)paddingTop;
            NudPaddingRight.Value = (decimal)paddingRight;
            NudPaddingBottom.Value = (decimal)paddingBottom;
            NudPaddingLeft.Value = (decimal)paddingLeft;
            NudCornerRadius.Value = (decimal)cornerRadius;
            NudStrokeThickness.Value = (decimal)strokeThickness;

            UpdateBackgroundPreview();
            UpdateStrokePreview();

            // Cleared only at the end, after every control write, so no change event in between
            // reaches ApplyChanges.
            _isInitializing = false;
        }

        /// <summary>
        /// Refreshes the controls from outside values without replacing the callbacks; unlike
        /// Initialize, a tag that matches no item leaves that combo box on its current selection.
        /// </summary>
        public void UpdateFromModule(string autoSize, string anchor, double paddingTop, double paddingRight, double paddingBottom, double paddingLeft, BrushData background, double cornerRadius, BrushData stroke, double strokeThickness)
        {
            _isInitializing = true;

            _background = CloneBrushData(background);
            _stroke = CloneBrushData(stroke);

            // Set ComboBox selection
            for (int i = 0; i < CbAutoSize.Items.Count; i++)
            {
                if (CbAutoSize.Items[i] is ComboBoxItem item && item.Tag?.ToString() == autoSize)
                {
                    CbAutoSize.SelectedIndex = i;
                    break;
                }
            }

            for (int i = 0; i < CbAnchor.Items.Count; i++)
            {
                if (CbAnchor.Items[i] is ComboBoxItem item && item.Tag?.ToString() == anchor)
                {
                    CbAnchor.SelectedIndex = i;
                    break;
                }
            }

            NudPaddingTop.Value = (decimal)paddingTop;
            NudPaddingRight.Value = (decimal)paddingRight;
            NudPaddingBottom.Value = (decimal)paddingBottom;
            NudPaddingLeft.Value = (decimal)paddingLeft;
            NudCornerRadius.Value = (decimal)cornerRadius;
            NudStrokeThickness.Value = (decimal)strokeThickness;

            UpdateBackgroundPreview();
            UpdateStrokePreview();

            _isInitializing = false;
        }

        /// <summary>
        /// Collects the whole state at once rather than only the control that changed, so the
        /// receiver always gets a full, consistent set of ten values.
        /// </summary>
        private void ApplyChanges()
        {
            // These fallbacks are sent when nothing is selected or the selected item has no Tag.
            string autoSize = "None";
            string anchor = "Left";

            if (CbAutoSize.SelectedIndex >= 0 && CbAutoSize.Items[CbAutoSize.SelectedIndex] is ComboBoxItem autoItem)
            {
                autoSize = autoItem.Tag?.ToString() ?? "None";
            }

            if (CbAnchor.SelectedIndex >= 0 && CbAnchor.Items[CbAnchor.SelectedIndex] is ComboBoxItem anchorItem)
            {
                anchor = anchorItem.Tag?.ToString() ?? "Left";
            }

            // Brushes are passed as clones, so the receiver can keep or change them without
            // touching _background or _stroke; empty numeric boxes are sent as 0.
            _onApply?.Invoke(
                autoSize,
                anchor,
                (double)(NudPaddingTop.Value ?? 0),
                (double)(NudPaddingRight.Value ?? 0),
                (double)(NudPaddingBottom.Value ?? 0),
                (double)(NudPaddingLeft.Value ?? 0),
                CloneBrushData(_background),
                (double)(NudCornerRadius.Value ?? 0),
                CloneBrushData(_stroke),
                (double)(NudStrokeThickness.Value ?? 0)
            );
        }

        /// <summary>
        /// Both change handlers do the same thing: they ignore events raised by code during
        /// Initialize or UpdateFromModule and apply the rest live.
        /// </summary>
        private void OnValueChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            ApplyChanges();
        }

        private void OnNumericValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            if (_isInitializing) return;
            ApplyChanges();
        }

        /// <summary>
        /// Any failure, such as a color string Color.Parse cannot read in the brush or one of its
        /// stops, leaves the preview transparent instead of throwing.
        /// </summary>
        private void UpdateBackgroundPreview()
        {
            try
            {
                if (_background.Type == "LinearGradient" || _background.Type == "RadialGradient")
                {
                    BackgroundColorPreview.Background = CreateGradientBrush(_background);
                }
                else
                {
                    BackgroundColorPreview.Background = new SolidColorBrush(Color.Parse(_background.Color));
                }
            }
            catch
            {
                BackgroundColorPreview.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// The stroke preview is drawn from Color as a solid brush even when Type names a gradient,
        /// for example after OnSwitchClick has moved a gradient background here.
        /// </summary>
        private void UpdateStrokePreview()
        {
            try
            {
                StrokeColorPreview.Background = new SolidColorBrush(Color.Parse(_stroke.Color));
            }
            catch
            {
                StrokeColorPreview.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Gives a gradient only when Type matches and there is at least one stop; otherwise,
        /// including a gradient type with no stops, it builds a solid brush from Color.
        /// </summary>
        private IBrush CreateGradientBrush(BrushData brushData)
        {
            if (brushData.Type == "LinearGradient" && brushData.Stops != null && brushData.Stops.Count > 0)
            {
                // Defaults run left to right through the vertical middle: (0, 0.5) to (1, 0.5), in
                // relative units where 1 is the full width or height.
                double startX = 0, startY = 0.5, endX = 1, endY = 0.5;
                if (!string.IsNullOrEmpty(brushData.StartPoint))
                {
                    // Points are "x,y" with invariant culture, so "0.2,0.8" gives x 0.2 and y 0.8;
                    // fewer than two parts keeps the default.
                    var parts = brushData.StartPoint.Split(',');
                    if (parts.Length >= 2)
                    {
                        // A part that fails to parse becomes 0, since TryParse writes 0 to its out
                        // value on failure.
                        double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out startX);
                        double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out startY);
                    }
                }
                if (!string.IsNullOrEmpty(brushData.EndPoint))
                {
                    var parts = brushData.EndPoint.Split(',');
                    if (parts.Length >= 2)
                    {
                        double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out endX);
                        double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out endY);
                    }
                }

                var gradient = new LinearGradientBrush
                {
                    StartPoint = new Avalonia.RelativePoint(startX, startY, Avalonia.RelativeUnit.Relative),
                    EndPoint = new Avalonia.RelativePoint(endX, endY, Avalonia.RelativeUnit.Relative)
                };

                // Stops are added in list order, each with its own position.
                foreach (var stop in brushData.Stops)
                {
                    gradient.GradientStops.Add(new GradientStop(Color.Parse(stop.Color), stop.Position));
                }
                return gradient;
            }
            else if (brushData.Type == "RadialGradient" && brushData.Stops != null && brushData.Stops.Count > 0)
            {
                // Radial gradients ignore StartPoint and EndPoint and are always centred with
                // half-size radii, so the outermost stop reaches the edges of the box.
                var gradient = new RadialGradientBrush
                {
                    Center = new Avalonia.RelativePoint(0.5, 0.5, Avalonia.RelativeUnit.Relative),
                    RadiusX = new Avalonia.RelativeScalar(0.5, Avalonia.RelativeUnit.Relative),
                    RadiusY = new Avalonia.RelativeScalar(0.5, Avalonia.RelativeUnit.Relative)
                };

                foreach (var stop in brushData.Stops)
                {
                    gradient.GradientStops.Add(new GradientStop(Color.Parse(stop.Color), stop.Position));
                }
                return gradient;
            }
            else
            {
                return new SolidColorBrush(Color.Parse(brushData.Color));
            }
        }

        /// <summary>
        /// The picker result replaces the background with a new solid BrushData, dropping any
        /// gradient type and stops it had.
        /// </summary>
        private void OnBackgroundColorClick(object? sender, RoutedEventArgs e)
        {
            var currentColor = Color.Parse(_background.Color);
            ShowColorPicker(currentColor, (color) =>
            {
                _background = new BrushData
                {
                    Color = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}"
                };
                UpdateBackgroundPreview();
                ApplyChanges();
            });
        }

        /// <summary>
        /// The editor's result is stored as given, without a clone, and applied live; its commit
        /// callback does nothing here.
        /// </summary>
        private void OnBackgroundGradientClick(object? sender, RoutedEventArgs e)
        {
            var gradientDialog = new GradientEditorWindow();
            gradientDialog.Initialize(_background, (brushData) =>
            {
                _background = brushData;
                UpdateBackgroundPreview();
                ApplyChanges();
            }, () => { });
            // The returned task is not awaited, so this handler returns at once and results come
            // only through the callback.
            gradientDialog.ShowDialog(this);
        }

        /// <summary>
        /// Clearing sets transparent black rather than removing the brush, and sends it to the
        /// receiver right away.
        /// </summary>
        private void OnBackgroundClearClick(object? sender, RoutedEventArgs e)
        {
            _background = new BrushData { Color = "#00000000" };
            UpdateBackgroundPreview();
            ApplyChanges();
        }

        private void OnStrokeColorClick(object? sender, RoutedEventArgs e)
        {
            var currentColor = Color.Parse(_stroke.Color);
            ShowColorPicker(currentColor, (color) =>
            {
                _stroke = new BrushData
                {
                    Color = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}"
                };
                UpdateStrokePreview();
                ApplyChanges();
            });
        }

        /// <summary>
        /// Clearing the stroke also sets the thickness to 0, so both the color and the width are
        /// sent as zero values.
        /// </summary>
        private void OnStrokeClearClick(object? sender, RoutedEventArgs e)
        {
            _stroke = new BrushData { Color = "#00000000" };
            NudStrokeThickness.Value = 0;
            UpdateStrokePreview();
            ApplyChanges();
        }

        /// <summary>
        /// Swaps background and stroke, including type and stops, and applies both in one call.
        /// </summary>
        private void OnSwitchClick(object? sender, RoutedEventArgs e)
        {
            var tempBackground = CloneBrushData(_background);
            _background = CloneBrushData(_stroke);
            _stroke = tempBackground;

            UpdateBackgroundPreview();
            UpdateStrokePreview();
            ApplyChanges();
        }

        /// <summary>
        /// Applies once more before commit, so the commit callback sees the receiver holding the
        /// values on screen.
        /// </summary>
        private void OnOkClick(object? sender, RoutedEventArgs e)
        {
            ApplyChanges();
            _onCommit?.Invoke();
            Close();
        }

        /// <summary>
        /// Only closes; values already sent through _onApply during editing are not taken back, and
        /// _onCommit is not called.
        /// </summary>
        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Builds the whole picker in code. The local colorToUse is shared by every nested handler,
        /// so palette clicks, sliders and the hex box all edit one value, and only the OK button
        /// hands it to onColorSelected.
        /// </summary>
        private void ShowColorPicker(Color currentColor, Action<Color> onColorSelected)
        {
            var popup = new Window
            {
                Title = "Color Picker",
                Width = 400,
                Height = 510,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.Parse("#FF1E1E2E")),
                CanResize = false
            };

            // A fully transparent start color is shown opaque so the user can see it; for example
            // "#00000000" opens as #FF000000.
            var colorToUse = currentColor.A == 0 ? Color.FromArgb(255, currentColor.R, currentColor.G, currentColor.B) : currentColor;

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            };

            var outerPanel = new StackPanel
            {
                Margin = new Avalonia.Thickness(10),
                Spacing = 8
            };

            var hexTextBox = new TextBox
            {
                Text = $"#{colorToUse.A:X2}{colorToUse.R:X2}{colorToUse.G:X2}{colorToUse.B:X2}",
                Width = 90,
                FontSize = 12,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

            var palettePanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            var previewBorder = new Border
            {
                Width = 246,
                Background = new SolidColorBrush(colorToUse),
                CornerRadius = new Avalonia.CornerRadius(3),
                BorderBrush = new SolidColorBrush(Color.Parse("#FF585B70")),
                BorderThickness = new Avalonia.Thickness(1)
            };

            palettePanel.Children.Add(previewBorder);
            palettePanel.Children.Add(hexTextBox);

            // The palette is 10 rows by 17 columns; these sizes must match those in
            // GenerateColorPalette, or indexing the array goes out of range.
            var colorPalette = GenerateColorPalette();
            int colorBoxSize = 17;
            int numRows = 10;

            var paletteBorder = new Border
            {
                BorderBrush = new SolidColorBrush(Color.Parse("#FF585B70")),
                BorderThickness = new Avalonia.Thickness(1),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                CornerRadius = new Avalonia.CornerRadius(3),
                ClipToBounds = true
            };

            var paletteGrid = new Grid();

            for (int c = 0; c < colorBoxSize; c++)
                paletteGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new Avalonia.Controls.GridLength(20) });
            for (int r = 0; r < numRows; r++)
                paletteGrid.RowDefinitions.Add(new RowDefinition { Height = new Avalonia.Controls.GridLength(16) });

            // Declared early and filled after the palette is built, so the helpers below
            // null-check them before use.
            Avalonia.Controls.StackPanel? rSlider = null;
            Avalonia.Controls.StackPanel? gSlider = null;
            Avalonia.Controls.StackPanel? bSlider = null;
            Avalonia.Controls.StackPanel? aSlider = null;

            void UpdateHexTextBox()
            {
                hexTextBox.Text = $"#{colorToUse.A:X2}{colorToUse.R:X2}{colorToUse.G:X2}{colorToUse.B:X2}";
            }

            void UpdatePreview()
            {
                previewBorder.Background = new SolidColorBrush(colorToUse);
                UpdateHexTextBox();
            }

            // Relies on each slider panel holding its Slider at child index 1, as
            // CreateColorSlider lays it out. Setting a slider raises its change event, which
            // recomputes colorToUse from the same channels and so leaves it unchanged.
            void UpdateSlidersAndTextBox()
            {
                if (rSlider != null)
                {
                    var slider = rSlider.Children[1] as Avalonia.Controls.Slider;
                    if (slider != null) slider.Value = colorToUse.R;
                }
                if (gSlider != null)
                {
                    var slider = gSlider.Children[1] as Avalonia.Controls.Slider;
                    if (slider != null) slider.Value = colorToUse.G;
                }
                if (bSlider != null)
                {
                    var slider = bSlider.Children[1] as Avalonia.Controls.Slider;
                    if (slider != null) slider.Value = colorToUse.B;
                }
                if (aSlider != null)
                {
                    var slider = aSlider.Children[1] as Avalonia.Controls.Slider;
                    if (slider != null) slider.Value = colorToUse.A;
                }
            }

            // Each channel handler replaces one channel and keeps the other three; values run 0 to
            // 255 from the slider range, so the byte cast does not wrap.
            void OnRChange(double val)
            {
                colorToUse = Color.FromArgb(colorToUse.A, (byte)val, colorToUse.G, colorToUse.B);
                UpdatePreview();
            }
            void OnGChange(double val)
            {
                colorToUse = Color.FromArgb(colorToUse.A, colorToUse.R, (byte)val, colorToUse.B);
                UpdatePreview();
            }
            void OnBChange(double val)
            {
                colorToUse = Color.FromArgb(colorToUse.A, colorToUse.R, colorToUse.G, (byte)val);
                UpdatePreview();
            }
            void OnAChange(double val)
            {
                colorToUse = Color.FromArgb((byte)val, colorToUse.R, colorToUse.G, colorToUse.B);
                UpdatePreview();
            }

            // Text Color.Parse cannot read is ignored and leaves colorToUse as it was; the box is
            // overwritten with the current color on the next change.
            hexTextBox.LostFocus += (s, e) =>
            {
                try
                {
                    var parsedColor = Color.Parse(hexTextBox.Text ?? "");
                    colorToUse = parsedColor;
                    UpdatePreview();
                    UpdateSlidersAndTextBox();
                }
                catch { }
            };

            // Enter commits the hex text the same way losing focus does.
            hexTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Avalonia.Input.Key.Enter)
                {
                    try
                    {
                        var parsedColor = Color.Parse(hexTextBox.Text ?? "");
                        colorToUse = parsedColor;
                        UpdatePreview();
                        UpdateSlidersAndTextBox();
                    }
                    catch { }
                }
            };

            for (int row = 0; row < numRows; row++)
            {
                for (int col = 0; col < colorBoxSize; col++)
                {
                    var color = colorPalette[row, col];

                    var colorBox = new Border
                    {
                        Background = new SolidColorBrush(color),
                        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
                    };

                    colorBox.PointerPressed += (s, e) =>
                    {
                        // A palette click takes only RGB and keeps the current alpha, since
                        // palette colors are all opaque.
                        colorToUse = Color.FromArgb(colorToUse.A, color.R, color.G, color.B);
                        UpdatePreview();
                        UpdateSlidersAndTextBox();
                    };

                    Grid.SetColumn(colorBox, col);
                    Grid.SetRow(colorBox, row);
                    paletteGrid.Children.Add(colorBox);
                }
            }

            paletteBorder.Child = paletteGrid;

            var sliderPanel = new StackPanel
            {
                Spacing = 10,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            // Each slider panel starts at the matching channel of colorToUse.
            rSlider = CreateColorSlider("R", colorToUse.R, OnRChange);
            gSlider = CreateColorSlider("G", colorToUse.G, OnGChange);
            bSlider = CreateColorSlider("B", colorToUse.B, OnBChange);
            aSlider = CreateColorSlider("A", colorToUse.A, OnAChange);

            sliderPanel.Children.Add(rSlider);
            sliderPanel.Children.Add(gSlider);
            sliderPanel.Children.Add(bSlider);
            sliderPanel.Children.Add(aSlider);

            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 10, 0, 0)
            };

            var okButton = new Button { Content = "OK", Padding = new Avalonia.Thickness(30, 5) };
            var cancelButton = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(20, 5) };

            // OK hands the color to the callback, then closes the popup; Cancel and closing the
            // window never call it.
            okButton.Click += (s, e) =>
            {
                onColorSelected(colorToUse);
                popup.Close();
            };

            cancelButton.Click += (s, e) => popup.Close();

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            outerPanel.Children.Add(paletteBorder);
            outerPanel.Children.Add(palettePanel);
            outerPanel.Children.Add(sliderPanel);
            outerPanel.Children.Add(buttonPanel);

            scrollViewer.Content = outerPanel;
            popup.Content = scrollViewer;
            // The task is not awaited, so ShowColorPicker returns before the user picks a color.
            popup.ShowDialog(this);
        }

        /// <summary>
        /// Builds rows of HSV colors over 16 hues plus a gray column at the right end.
        /// </summary>
        private Color[,] GenerateColorPalette()
        {
            int colorBoxSize = 17;
            int numRows = 10;
            Color[,] palette = new Color[numRows, colorBoxSize];

            // 16 hues fill columns 0 to 15, and column 16 is the gray column.
            double[] hues = {
                350, 0, 15, 30, 45, 60, 75, 90, 120, 150, 180, 200, 220, 240, 270, 300
            };

            for (int row = 0; row < numRows; row++)
            {
                double saturation;
                double value;

                // Rows 0 to 2 are pale tints at full value, saturation 0.2, 0.45 and 0.7; rows 3
                // to 6 are full saturation with value 1.0, 0.85, 0.7 and 0.55; rows 7 to 9 are
                // dark tones at saturation 0.8 with value 0.5, 0.38 and 0.26.
                if (row < 3)
                {
                    saturation = 0.2 + (row * 0.25);
                    value = 1.0;
                }
                else if (row < 7)
                {
                    saturation = 1.0;
                    value = 1.0 - ((row - 3) * 0.15);
                }
                else
                {
                    saturation = 0.8;
                    value = 0.5 - ((row - 7) * 0.12);
                }

                for (int col = 0; col < colorBoxSize - 1; col++)
                {
                    double hue = hues[col];
                    palette[row, col] = HsvToColor(hue, saturation, value);
                }

                // Gray steps down by about a tenth per row: row 0 gives 255 and row 9 gives 25,
                // since 255 times about 0.1 is cast down to 25.
                int gray = (int)(255 * (1.0 - (row * 0.1)));
                palette[row, colorBoxSize - 1] = Color.FromRgb((byte)gray, (byte)gray, (byte)gray);
            }

            return palette;
        }

        /// <summary>
        /// Standard HSV to RGB: hue in degrees picks one of six 60-degree sectors, and saturation
        /// and value are fractions from 0 to 1.
        /// </summary>
        private Color HsvToColor(double hue, double saturation, double value)
        {
            // For example hue 30 gives sector 0 and fraction 0.5; at saturation 1 and value 1, v
            // is 255, p is 0, and t is 127, so the color is (255, 127, 0).
            int hi = (int)(hue / 60) % 6;
            double f = (hue / 60) - Math.Floor(hue / 60);
            // Byte casts cut off the fraction, so 127.5 becomes 127.
            byte v = (byte)(value * 255);
            byte p = (byte)(value * (1 - saturation) * 255);
            byte q = (byte)(value * (1 - f * saturation) * 255);
            byte t = (byte)(value * (1 - (1 - f) * saturation) * 255);

            // Sector 5 and anything not listed use the last case; for example hue 350 at full
            // saturation and value gives (255, 0, 42).
            return hi switch
            {
                0 => Color.FromRgb(v, t, p),
                1 => Color.FromRgb(q, v, p),
                2 => Color.FromRgb(p, v, t),
                3 => Color.FromRgb(p, q, v),
                4 => Color.FromRgb(t, p, v),
                _ => Color.FromRgb(v, p, q)
            };
        }

        /// <summary>
        /// Returns a row of label, slider and number; the slider must stay at index 1 because the
        /// picker finds it there by position.
        /// </summary>
        private Avalonia.Controls.StackPanel CreateColorSlider(string label, byte initialValue, Action<double> onValueChanged)
        {
            var panel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 10
            };

            var labelText = new TextBlock
            {
                Text = label,
                Width = 20,
                Foreground = Brushes.White,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

            var slider = new Slider
            {
                Minimum = 0,
                Maximum = 255,
                Value = initialValue,
                Width = 180
            };

            var valueText = new TextBlock
            {
                Text = initialValue.ToString(),
                Width = 30,
                Foreground = Brushes.White,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

            // Filters PropertyChanged to the Value property; the number label shows the value cut
            // to an integer while the callback gets the raw double.
            slider.PropertyChanged += (s, e) =>
            {
                if (e.Property.Name == "Value")
                {
                    valueText.Text = ((int)slider.Value).ToString();
                    onValueChanged(slider.Value);
                }
            };

            panel.Children.Add(labelText);
            panel.Children.Add(slider);
            panel.Children.Add(valueText);

            return panel;
        }

        /// <summary>
        /// Deep copy: the stops list and each stop are new objects, so editing the copy never
        /// changes the source.
        /// </summary>
        private BrushData CloneBrushData(BrushData brushData)
        {
            var cloned = new BrushData
            {
                Type = brushData.Type,
                Color = brushData.Color,
                StartPoint = brushData.StartPoint,
                EndPoint = brushData.EndPoint,
                StrokeThickness = brushData.StrokeThickness
            };

            // A null Stops stays null in the copy rather than becoming an empty list.
            if (brushData.Stops != null)
            {
                cloned.Stops = new List<GradientStopData>();
                foreach (var stop in brushData.Stops)
                {
                    cloned.Stops.Add(new GradientStopData { Color = stop.Color, Position = stop.Position });
                }
            }

            return cloned;
        }
    }
}
