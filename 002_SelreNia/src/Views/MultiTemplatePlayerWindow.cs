/*
 * Builds the list row for one template instance in the multi-template player and connects its
 * controls to the window's handlers. The row is a seven-column grid holding a grab handle, the
 * name, play, edit, a clock group, a data-source panel and a remove button, wrapped in a bordered
 * container. The method stores the controls that other methods update in the RowUi, adds the
 * container to RowList, and then attaches handlers. Each handler captures rowUi rather than the
 * instance, so it reads rowUi.Instance when the event fires.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class MultiTemplatePlayerWindow : Window
{
    /// <summary>
    /// Expects rowUi.Instance to be non-null, because its Name and Elements are read at once. Each
    /// call appends a new container to RowList and overwrites the control references on rowUi, so
    /// calling it twice for the same rowUi leaves two rows on screen while only the second is
    /// tracked.
    /// </summary>
    private void BuildListRowUi(RowUi rowUi)
    {
        var inst = rowUi.Instance;

        // Column 1 is the only star column, so the name takes whatever width the auto-sized button
        // columns leave and trims with an ellipsis. The Grid.SetColumn indexes 0 to 6 below must
        // stay in step with this list.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto,Auto") };
        // The Transparent background makes the whole padded area of the handle hit-testable, not
        // just the glyph, so a press anywhere on it reaches the drag and select handlers.
        var grabHandle = new Border {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(2, 0, 6, 0),
            Child = new TextBlock { Text = "⋮⋮", Foreground = new SolidColorBrush(Color.Parse("#FF6C7086")), VerticalAlignment = VerticalAlignment.Center, FontSize = 14 },
        };
        Grid.SetColumn(grabHandle, 0);

        // As with the grab handle, the transparent background lets clicks anywhere in the
        // stretched name cell select the row, not only on the drawn text.
        var name = new TextBlock
        {
            Text = inst.Name,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(name, "Click to preview (Ctrl+click: preview with IN / OUT animation)");
        Grid.SetColumn(name, 1);

        // The row starts with the stopped icon (false). The fixed width keeps the auto column from
        // resizing when the icon content is swapped.
        var playBtn = new Button
        {
            Content = MakePlayStopIcon(false),
            Padding = new Thickness(4, 6.5),
            Width = 30,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.Parse("#FF2D9F3F")),
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(playBtn, 2);

        var editBtn = new Button
        {
            Content = new Path {
                Width = 16, Height = 16, Stretch = Stretch.Uniform,
                Fill = new SolidColorBrush(Color.Parse("#FFCDD6F4")),
                Data = Geometry.Parse("M2,14 L3,11 L11,3 L13,5 L5,13 Z"),
            },
            Classes = { "icon" },
            Background = Brushes.Transparent, Padding = new Thickness(4, 4),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        ToolTip.SetTip(editBtn, "Open in Template Editor");
        Grid.SetColumn(editBtn, 3);

        // The two flags gate different buttons. Start/stop needs a ClockElement whose ClockType is
        // "Stopwatch" or "CountdownValue", while settings needs any ClockElement. For example, a
        // template whose only clock has some other type gets settings enabled but start/stop
        // disabled. With no clock elements both are false.
        bool hasClockLayers = inst.Elements.OfType<ClockElement>().Any(c => c.ClockType == "Stopwatch" || c.ClockType == "CountdownValue");
        bool hasClockLayer = inst.Elements.OfType<ClockElement>().Any();

        // The icon opacity of 0.35 dims it alongside IsEnabled, so a disabled button reads as
        // inactive even though the icon style does not change.
        var clockBtn = new Button
        {
            Content = new Path {
                Width = 16, Height = 16, Stretch = Stretch.Uniform,
                Stroke = new SolidColorBrush(Color.Parse("#FFCDD6F4")), StrokeThickness = 1.5,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse("M8,1 A7,7 0 1,0 8,15 A7,7 0 1,0 8,1 M8,4 L8,8 L11,10"),
                Opacity = hasClockLayers ? 1.0 : 0.35,
            },
            Classes = { "icon" },
            Background = Brushes.Transparent, Padding = new Thickness(4, 4),
            VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsEnabled = hasClockLayers,
        };

        // Enabled by hasClockLayer, the looser of the two checks, so it is usable whenever the
        // template has any ClockElement at all.
        var clockSettingsBtn = new Button
        {
            Content = new Path {
                Width = 16, Height = 16, Stretch = Stretch.Uniform,
                Fill = new SolidColorBrush(Color.Parse("#FFCDD6F4")),
                Data = Geometry.Parse("M9.25,1 L10.75,1 L11.1,3.05 C11.55,3.17 11.98,3.34 12.39,3.55 L14.05,2.31 L15.11,3.37 L13.87,5.03 C14.08,5.44 14.25,5.87 14.37,6.32 L16.42,6.67 L16.42,8.17 L14.37,8.52 C14.25,8.97 14.08,9.4 13.87,9.81 L15.11,11.47 L14.05,12.53 L12.39,11.29 C11.98,11.5 11.55,11.67 11.1,11.79 L10.75,13.84 L9.25,13.84 L8.9,11.79 C8.45,11.67 8.02,11.5 7.61,11.29 L5.95,12.53 L4.89,11.47 L6.13,9.81 C5.92,9.4 5.75,8.97 5.63,8.52 L3.58,8.17 L3.58,6.67 L5.63,6.32 C5.75,5.87 5.92,5.44 6.13,5.03 L4.89,3.37 L5.95,2.31 L7.61,3.55 C8.02,3.34 8.45,3.17 8.9,3.05 Z M10,5.5 A2,2 0 1,0 10,9.5 A2,2 0 1,0 10,5.5 Z"),
                Opacity = hasClockLayer ? 1.0 : 0.35,
            },
            Classes = { "icon" },
            Background = Brushes.Transparent, Padding = new Thickness(4, 4),
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsEnabled = hasClockLayer,
        };
        ToolTip.SetTip(clockSettingsBtn, "Countdown settings");

        var clockPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        clockPanel.Children.Add(clockBtn);
        clockPanel.Children.Add(clockSettingsBtn);
        Grid.SetColumn(clockPanel, 4);

        // This button has no "icon" class and no transparent background, unlike the other icon
        // buttons, so it keeps the default button look.
        var excelLoadBtn = new Button
        {
            Content = new Path {
                Width = 15, Height = 15, Stretch = Stretch.Uniform,
                Stroke = new SolidColorBrush(Color.Parse("#FFCDD6F4")), StrokeThickness = 1.3,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse("M8,1.5 C11.6,1.5 14,2.4 14,3.5 C14,4.6 11.6,5.5 8,5.5 C4.4,5.5 2,4.6 2,3.5 C2,2.4 4.4,1.5 8,1.5 Z" +
                                      " M2,3.5 L2,8 C2,9.1 4.4,10 8,10 C11.6,10 14,9.1 14,8 L14,3.5" +
                                      " M2,8 L2,12.5 C2,13.6 4.4,14.5 8,14.5 C11.6,14.5 14,13.6 14,12.5 L14,8"),
            },
            Padding = new Thickness(6, 4),
            VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };

        // Clear, prev and next all start disabled with the indicator at "0 / 0". Nothing in this
        // method enables them.
        var excelClearBtn = new Button
        {
            Content = new Path {
                Width = 14, Height = 14, Stretch = Stretch.Uniform,
                Fill = new SolidColorBrush(Color.Parse("#FFF38BA8")),
                Data = Geometry.Parse("M6,2 L10,2 L10,3 L6,3 Z M3,3.5 L13,3.5 L13,4.5 L3,4.5 Z M4.5,5 L11.5,5 L10.8,14 L5.2,14 Z"),
            },
            Classes = { "icon" },
            Background = Brushes.Transparent, Padding = new Thickness(4, 4),
            VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsEnabled = false,
        };
        ToolTip.SetTip(excelClearBtn, "Clear data source");

        var excelPrevBtn = new Button
        {
            Content = "◀", Padding = new Thickness(6, 4), MinWidth = 26,
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = false,
        };
        // The fixed width keeps the next button from shifting as the indicator text changes
        // length.
        var excelRowTb = new TextBlock
        {
            Text = "0 / 0", Foreground = new SolidColorBrush(Color.Parse("#FFBAC2DE")),
            VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center,
            Width = 54, FontSize = 12,
        };
        var excelNextBtn = new Button
        {
            Content = "▶", Padding = new Thickness(6, 4), MinWidth = 26,
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = false,
        };
        // Starts empty and hidden. The two settings below keep visibility and tooltip in step with
        // the text.
        var excelName = new TextBlock
        {
            Text = "", Foreground = new SolidColorBrush(Color.Parse("#FF6C7086")), FontSize = 11,
            Margin = new Thickness(0, 1, 0, 0),
            MaxWidth = 190,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsVisible = false,
        };
        // Binds the tooltip to the text so a name cut off by MaxWidth and the ellipsis can still
        // be read in full.
        excelName[!ToolTip.TipProperty] = excelName[!TextBlock.TextProperty];
        // Hides the label whenever its text becomes null or empty, so an unnamed source takes no
        // vertical space under the control row.
        excelName.PropertyChanged += (_, e) => {
            if (e.Property == TextBlock.TextProperty)
                excelName.IsVisible = !string.IsNullOrEmpty(excelName.Text);
        };

        var excelControlRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        excelControlRow.Children.Add(excelLoadBtn);
        excelControlRow.Children.Add(excelClearBtn);
        excelControlRow.Children.Add(excelPrevBtn);
        excelControlRow.Children.Add(excelRowTb);
        excelControlRow.Children.Add(excelNextBtn);

        var excelStack = new StackPanel {
            Spacing = 0,
        };
        excelStack.Children.Add(excelControlRow);
        excelStack.Children.Add(excelName);

        var excelPanel = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#FF1E1E2E")),
            BorderBrush = new SolidColorBrush(Color.Parse("#FF313244")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = excelStack,
        };
        Grid.SetColumn(excelPanel, 5);

        var removeBtn = new Button
        {
            Content = "✕",
            Padding = new Thickness(8, 4),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(removeBtn, 6);

        grid.Children.Add(grabHandle);
        grid.Children.Add(name);
        grid.Children.Add(playBtn);
        grid.Children.Add(editBtn);
        grid.Children.Add(clockPanel);
        grid.Children.Add(excelPanel);
        grid.Children.Add(removeBtn);

        var container = new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#FF313244")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.Parse("#FF252537")),
            Padding = new Thickness(8, 3),
            Child = grid,
        };

        // These references are how code outside this method reaches the row's controls. A control
        // not stored here is reachable only through its own handlers.
        rowUi.Container = container;
        rowUi.NameText = name; rowUi.PlayButton = playBtn; rowUi.ClockButton = clockBtn;
        rowUi.ClockSettingsButton = clockSettingsBtn;
        rowUi.PrevButton = excelPrevBtn; rowUi.NextButton = excelNextBtn; rowUi.RowIndicator = excelRowTb;
        rowUi.ExcelName   = excelName;
        rowUi.ExcelClearButton = excelClearBtn;

        RowList.Children.Add(container);

        // Ctrl on the name press passes true to SelectPreviewRow, matching the tooltip's IN / OUT
        // preview. A press on the grab handle always passes false.
        name.PointerPressed += (_, e) => SelectPreviewRow(rowUi, e.KeyModifiers.HasFlag(KeyModifiers.Control));
        grabHandle.PointerPressed += (_, _) => SelectPreviewRow(rowUi, false);

        playBtn.Click += (_, _) => TogglePlay(rowUi);
        // FilePath is read at click time, so it follows any later change to rowUi.Instance.
        editBtn.Click += (_, _) => _owner.OpenTemplateInEditor(rowUi.Instance.FilePath);
        clockBtn.Click += (_, _) => ToggleClock(rowUi);
        clockSettingsBtn.Click += (_, _) => _owner.OpenClockSettingsForLayer(rowUi.Instance);

        excelLoadBtn.Click += (_, _) => OnRowExcelLoad(rowUi);
        // Registered for the tunnel phase so this handler sees the press on the way down, before
        // the Button's own pointer handling marks it handled and hides it from bubble-phase
        // handlers. This is the path the Ctrl+click refresh in the tooltip can use.
        excelLoadBtn.AddHandler(PointerPressedEvent, (_, e) => OnRowExcelPointerPressed(rowUi, e), RoutingStrategies.Tunnel);
        excelClearBtn.Click += (_, _) => OnRowExcelClear(rowUi);
        // PreviousRow and NextRow return whether the position moved. The indicator and output
        // refresh only on a move, so clicks past either end change nothing.
        excelPrevBtn.Click += (_, _) => { if (rowUi.Instance.PreviousRow()) { UpdateRowIndicator(rowUi); RefreshRowOutput(rowUi); } };
        excelNextBtn.Click += (_, _) => { if (rowUi.Instance.NextRow())     { UpdateRowIndicator(rowUi); RefreshRowOutput(rowUi); } };

        // AutoSave runs after RemoveRow, so the saved list no longer holds this row.
        removeBtn.Click += (_, _) => { RemoveRow(rowUi); AutoSave(); };

        ToolTip.SetTip(playBtn,      "Start / Stop template");
        ToolTip.SetTip(clockBtn,     "Start / Stop clock");
        ToolTip.SetTip(excelLoadBtn, "Data Source (Ctrl+click: refresh)");
        ToolTip.SetTip(excelPrevBtn, "Previous row");
        ToolTip.SetTip(excelNextBtn, "Next row");
        ToolTip.SetTip(removeBtn,    "Remove template from list");

        // The wheel over the data-source panel goes to OnRowScroll with this row's state.
        excelPanel.PointerWheelChanged += (_, e) => OnRowScroll(rowUi, e);
        // Only the grab handle is passed in as the drag source, so the name, buttons and data
        // panel keep their own click behavior.
        SetupRowDrag(rowUi, grabHandle);
    }
}
