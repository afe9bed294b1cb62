/*
 * Builds one template card for the multi-template player, wires its controls to row-level actions,
 * and switches a row on or off air. BuildCardUi creates the controls and stores the ones that
 * change later on the RowUi, so helpers such as UpdatePlayButton, UpdateRowIndicator and
 * UpdateClockButton can reach them. It then adds the card to CardList, attaches the event
 * handlers, and sets up dragging from the handle. TogglePlay flips the instance's visibility and
 * asks the owner to animate the combined mixer output at the current output size. It then locks
 * the row for the transition and starts or stops the row's clock elements.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SelreNia.Models;
using SelreNia.Services;
using SelreNia.Views;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Threading;
using global::Avalonia.Controls.Shapes;
using System.Linq;
using System.Text.Json;
using Path = Avalonia.Controls.Shapes.Path;

namespace SelreNia.Views;

// ---------------------------------------------------------------------------
//  Multi Template Player - preview multiple templates at once
// ---------------------------------------------------------------------------

public partial class MultiTemplatePlayerWindow : Window
{
    // Card UI construction.
    private void BuildCardUi(RowUi row, bool compact)
    {
        // Only the initial name text is read from inst. The event handlers below read row.Instance
        // again each time they fire.
        var inst = row.Instance;

        // Drag handle: explicit grab area - the only thing that starts a drag.
        var dragHandle = new Border
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeAll),
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(2, 0, 6, 0),
            Child = new TextBlock
            {
                Text = "⋮⋮",
                Foreground = new SolidColorBrush(Color.Parse("#FF6C7086")),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14,
            },
        };
        // The handle sits in the Auto column 0 of topRow, so its width comes from the glyph plus
        // padding.
        Grid.SetColumn(dragHandle, 0);

        // Name: click opens the template in the editor for previewing.
        var nameText = new TextBlock
        {
            Text = inst.Name,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent, // full-width hit area for clicking
            Cursor = new Cursor(StandardCursorType.Hand),
            FontSize = 14,
        };
        ToolTip.SetTip(nameText, "Click to preview (Ctrl+click: preview with IN / OUT animation)");
        // Column 1 is the star column, so the name takes whatever width the fixed-width card
        // leaves after the buttons and is trimmed with an ellipsis.
        Grid.SetColumn(nameText, 1);

        // Edit button: opens the template in Template Editor
        var editBtn = new Button { Classes = { "icon" }, Background = Brushes.Transparent, Padding = new Thickness(4), VerticalAlignment = VerticalAlignment.Center, Content = new Path { Width = 16, Height = 16, Stretch = Avalonia.Media.Stretch.Uniform, Fill = new SolidColorBrush(Color.Parse("#FFCDD6F4")), Data = Avalonia.Media.Geometry.Parse("M2,14 L3,11 L11,3 L13,5 L5,13 Z") } };
        ToolTip.SetTip(editBtn, "Open in Template Editor");
        Grid.SetColumn(editBtn, 2);

        // Unlike the icon buttons, this one keeps the default button style.
        var removeBtn = new Button { Content = "✕", Padding = new Thickness(6, 2), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(removeBtn, "Remove template from list");
        Grid.SetColumn(removeBtn, 3);

        // Row A: drag handle | name (fills) | edit | remove
        var topRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
        };
        topRow.Children.Add(dragHandle);
        topRow.Children.Add(nameText);
        topRow.Children.Add(editBtn);
        topRow.Children.Add(removeBtn);

        // Play
        var playBtn = new Button
        {
            Content = MakePlayStopIcon(false),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4, 6.5),
            Background = new SolidColorBrush(Color.Parse("#FF2D9F3F")),
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
        };
        ToolTip.SetTip(playBtn, "Start / Stop template");

        // Clock & settings
        var clockBtn = new Button { Classes = { "icon" }, Background = Brushes.Transparent, Padding = new Thickness(4), VerticalAlignment = VerticalAlignment.Center, Content = new Path { Width = 16, Height = 16, Stretch = Avalonia.Media.Stretch.Uniform, Stroke = new SolidColorBrush(Color.Parse("#FFCDD6F4")), StrokeThickness = 1.5, Fill = Brushes.Transparent, Data = Avalonia.Media.Geometry.Parse("M8,1 A7,7 0 1,0 8,15 A7,7 0 1,0 8,1 M8,4 L8,8 L11,10") } };
        ToolTip.SetTip(clockBtn, "Start / Stop clock");
        var clockSettingsBtn = new Button { Classes = { "icon" }, Background = Brushes.Transparent, Padding = new Thickness(4), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Content = new Path { Width = 16, Height = 16, Stretch = Avalonia.Media.Stretch.Uniform, Fill = new SolidColorBrush(Color.Parse("#FFCDD6F4")), Data = Avalonia.Media.Geometry.Parse("M9.25,1 L10.75,1 L11.1,3.05 C11.55,3.17 11.98,3.34 12.39,3.55 L14.05,2.31 L15.11,3.37 L13.87,5.03 C14.08,5.44 14.25,5.87 14.37,6.32 L16.42,6.67 L16.42,8.17 L14.37,8.52 C14.25,8.97 14.08,9.4 13.87,9.81 L15.11,11.47 L14.05,12.53 L12.39,11.29 C11.98,11.5 11.55,11.67 11.1,11.79 L10.75,13.84 L9.25,13.84 L8.9,11.79 C8.45,11.67 8.02,11.5 7.61,11.29 L5.95,12.53 L4.89,11.47 L6.13,9.81 C5.92,9.4 5.75,8.97 5.63,8.52 L3.58,8.17 L3.58,6.67 L5.63,6.32 C5.75,5.87 5.92,5.44 6.13,5.03 L4.89,3.37 L5.95,2.31 L7.61,3.55 C8.02,3.34 8.45,3.17 8.9,3.05 Z M10,5.5 A2,2 0 1,0 10,9.5 A2,2 0 1,0 10,5.5 Z") } };
        ToolTip.SetTip(clockSettingsBtn, "Countdown settings");
        // The clock toggle and its settings button are grouped so they occupy a single Auto column
        // of controlsGrid.
        var clockBtns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { clockBtn, clockSettingsBtn } };

        // Data Source Excel button
        var excelBtn = new Button { Padding = new Thickness(4, 3), VerticalAlignment = VerticalAlignment.Center, Content = new Path { Width = 15, Height = 15, Stretch = Avalonia.Media.Stretch.Uniform, Stroke = new SolidColorBrush(Color.Parse("#FFCDD6F4")), StrokeThickness = 1.3, Fill = Brushes.Transparent, Data = Avalonia.Media.Geometry.Parse("M8,1.5 C11.6,1.5 14,2.4 14,3.5 C14,4.6 11.6,5.5 8,5.5 C4.4,5.5 2,4.6 2,3.5 C2,2.4 4.4,1.5 8,1.5 Z M2,3.5 L2,8 C2,9.1 4.4,10 8,10 C11.6,10 14,9.1 14,8 L14,3.5 M2,8 L2,12.5 C2,13.6 4.4,14.5 8,14.5 C11.6,14.5 14,13.6 14,12.5 L14,8") } };
        ToolTip.SetTip(excelBtn, "Data Source (Ctrl+click: refresh)");

        // Clear button
        var excelClearBtn = new Button { Classes = { "icon" }, Background = Brushes.Transparent, Padding = new Thickness(4), VerticalAlignment = VerticalAlignment.Center, IsEnabled = false, Content = new Path { Width = 14, Height = 14, Stretch = Avalonia.Media.Stretch.Uniform, Fill = new SolidColorBrush(Color.Parse("#FFF38BA8")), Data = Avalonia.Media.Geometry.Parse("M6,2 L10,2 L10,3 L6,3 Z M3,3.5 L13,3.5 L13,4.5 L3,4.5 Z M4.5,5 L11.5,5 L10.8,14 L5.2,14 Z") } };
        ToolTip.SetTip(excelClearBtn, "Clear data source");

        // Prev / Next / Indicator for Excel sources
        var prevBtn = new Button { Content = "◀", Padding = new Thickness(3, 3), MinWidth = 20, VerticalAlignment = VerticalAlignment.Center, IsEnabled = false };
        ToolTip.SetTip(prevBtn, "Previous row");
        // The fixed width of 42 keeps the prev/next buttons from shifting as the indicator text
        // changes length.
        var indicator = new TextBlock { Text = "0 / 0", Foreground = new SolidColorBrush(Color.Parse("#FFBAC2DE")), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, Width = 42, FontSize = 12 };
        var nextBtn = new Button { Content = "▶", Padding = new Thickness(3, 3), MinWidth = 20, VerticalAlignment = VerticalAlignment.Center, IsEnabled = false };
        ToolTip.SetTip(nextBtn, "Next row");

        // Filename label
        var excelName = new TextBlock { Text = "", Foreground = new SolidColorBrush(Color.Parse("#FF6C7086")), FontSize = 11, Margin = new Avalonia.Thickness(0, 1, 0, 0), MaxWidth = 210, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, IsVisible = false };
        // Binds the tooltip to the label's own text, so a filename trimmed at MaxWidth 210 can
        // still be read in full on hover.
        excelName[!ToolTip.TipProperty] = excelName[!TextBlock.TextProperty];
        // Hides the label whenever its text becomes null or empty. The handler only sees later
        // changes, which is why the label also starts with IsVisible false.
        excelName.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) excelName.IsVisible = !string.IsNullOrEmpty(excelName.Text); };

        // Prev, indicator and next start disabled, and so does the clear button. They only enable
        // when other code changes their state through the references stored on the row.
        var rowBtnsPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { excelBtn, excelClearBtn, prevBtn, indicator, nextBtn } };
        var excelStack = new StackPanel { Spacing = 0, Children = { rowBtnsPanel, excelName } };
        var excelSource = new Avalonia.Controls.Border { Background = new SolidColorBrush(Color.Parse("#FF1E1E2E")), BorderBrush = new SolidColorBrush(Color.Parse("#FF313244")), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(4), Child = excelStack, Padding = new Thickness(3, 2) };

        // Clock buttons (left), Excel source pinned to the right.
        var controlsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };
        Grid.SetColumn(clockBtns, 0);
        Grid.SetColumn(excelSource, 1);
        // The left margin separates the data source panel from the clock buttons in the star
        // column.
        excelSource.Margin = new Avalonia.Thickness(4, 0, 0, 0);
        controlsGrid.Children.Add(clockBtns);
        controlsGrid.Children.Add(excelSource);

        // In compact mode the spacing drops from 6 to 3 and controlsGrid is never added. The clock
        // and data source controls are still built, wired and stored on the row, but they are not
        // shown on the card.
        var card = new StackPanel { Spacing = compact ? 3 : 6 };
        card.Children.Add(topRow);
        card.Children.Add(playBtn);
        if (!compact)
            card.Children.Add(controlsGrid);

        // Every card is 250 wide. The right and bottom margins of 6 space it from neighbouring
        // cards in CardList.
        var cardBorder = new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#FF313244")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.Parse("#FF252537")),
            Padding = compact ? new Thickness(6, 3) : new Thickness(6, 6),
            Margin = new Thickness(0, 0, 6, 6),
            Width = 250,
            Child = card,
        };
        // These references are how code outside this method updates the card after it is built.
        row.Container = cardBorder;
        row.NameText = nameText;
        row.PlayButton = playBtn;
        row.ClockButton = clockBtn;
        row.ClockSettingsButton = clockSettingsBtn;
        row.PrevButton = prevBtn;
        row.NextButton = nextBtn;
        row.RowIndicator = indicator;
        row.ExcelName = excelName;
        row.ExcelClearButton = excelClearBtn;

        // The card is added before its handlers are attached. All of this runs synchronously, so
        // no input can reach it in between.
        CardList.Children.Add(cardBorder);

        // A Ctrl-click on the name passes true, which per the tooltip previews with the IN / OUT
        // animation. A plain click passes false.
        nameText.PointerPressed += (_, e) => SelectPreviewRow(row, e.KeyModifiers.HasFlag(KeyModifiers.Control));
        // Pressing the drag handle also selects the row for preview, but always without the
        // animation flag.
        dragHandle.PointerPressed += (_, _) => SelectPreviewRow(row, false);
        playBtn.Click += (_, _) => TogglePlay(row);
        // The file path is read when the button is clicked, not when the card is built.
        editBtn.Click += (_, _) => _owner.OpenTemplateInEditor(row.Instance.FilePath);
        clockBtn.Click += (_, _) => ToggleClock(row);
        clockSettingsBtn.Click += (_, _) => _owner.OpenClockSettingsForLayer(row.Instance);
        excelBtn.Click += (_, _) => OnRowExcelLoad(row);
        // Registered with Tunnel routing, so this handler sees the press before the button itself
        // processes it. That is where the Ctrl+click refresh from the tooltip can be detected.
        excelBtn.AddHandler(PointerPressedEvent, (s, e) => OnRowExcelPointerPressed(row, e), RoutingStrategies.Tunnel);
        excelClearBtn.Click += (_, _) => OnRowExcelClear(row);
        // The indicator and output are refreshed only when PreviousRow reports a move. A click
        // that returns false changes nothing on screen.
        prevBtn.Click += (_, _) => { if (row.Instance.PreviousRow()) { UpdateRowIndicator(row); RefreshRowOutput(row); } };
        nextBtn.Click += (_, _) => { if (row.Instance.NextRow()) { UpdateRowIndicator(row); RefreshRowOutput(row); } };
        // The list is saved right after the row is removed, so the removal persists.
        removeBtn.Click += (_, _) => { RemoveRow(row); AutoSave(); };
        // Mouse-wheel turns over the data source panel go to OnRowScroll for this row.
        excelSource.PointerWheelChanged += (s, e) => OnRowScroll(row, e);

        // Drag setup receives only the handle, matching the rule that nothing else on the card
        // starts a drag.
        SetupRowDrag(row, dragHandle);
    }

    /// <summary>
    /// With forceState null the row toggles; otherwise it is driven to the given state. It returns
    /// false when the row is mid-animation or when going on air with no active output. It returns
    /// true when the row is already in the target state or a transition has started.
    /// </summary>
    private bool TogglePlay(RowUi row, bool? forceState = null)
    {
        // Clicks during a running transition are ignored entirely.
        if (row.Animating) return false;
        // Example: a visible row with forceState null gives target false, which means stop.
        var target = forceState ?? !row.Instance.IsVisible;
        // Requesting the current state is treated as success with no animation. Forcing on a row
        // that is already visible therefore returns true and does nothing.
        if (target == row.Instance.IsVisible) return true;
        // This check applies only to going on air. Stopping is allowed even when no output is
        // active.
        if (target && !_owner.IsAnyOutputActive()) return false; // no active output
        // Visibility and the play button are updated before the animation is requested.
        row.Instance.IsVisible = target;
        UpdatePlayButton(row);
        // Ticker file sources are reloaded only when the row goes on air.
        if (target) row.Instance.ReloadTickerFileSources();

        // The owner gets the combined elements from the mixer, plus this row's elements, layer id,
        // output size and direction, so it can animate the row within the full output.
        var combined = _mixer.GetCombinedElements();
        var (outW, outH) = GetOutputSize();
        _owner.MultiAnimate(combined, row.Instance.Elements, row.Instance.LayerId, outW, outH, target);

        // Lock row controls for the duration of the transition
        LockRowDuringAnimation(row, target);

        // Clock auto-start on play
        if (target)
        {
            // This records whether any clock was started, so the row state is set to Running only
            // in that case.
            var hasRunning = false;
            foreach (var ce in row.Instance.Elements.OfType<ClockElement>())
            {
                // A CountdownTarget clock always starts on play. Stopwatch and CountdownValue
                // start only with AutoStart set. Example: a Stopwatch with AutoStart false is left
                // untouched.
                if (ce.ClockType == "CountdownTarget" || (ce.AutoStart && (ce.ClockType is "Stopwatch" or "CountdownValue")))
                {
                    ce.ClockRunState = "Running";
                    _owner.MultiClockControl("start", ce.Name);
                    hasRunning = true;
                }
            }
            // If nothing started, the row's ClockState keeps its previous value. The clock button
            // is refreshed in either case.
            if (hasRunning) row.ClockState = "Running";
            UpdateClockButton(row);
        }
        else
        {
            // Clock auto-stop on stop
            foreach (var ce in row.Instance.Elements.OfType<ClockElement>())
            {
                // On stop, only Stopwatch and CountdownValue clocks are considered.
                // CountdownTarget clocks are not touched here.
                if (ce.ClockType is "Stopwatch" or "CountdownValue")
                {
                    // Clocks marked KeepRunningOffAir keep running after the row leaves air.
                    if (!ce.KeepRunningOffAir) { ce.ClockRunState = "Stopped"; _owner.MultiClockControl("stop", ce.Name); }
                }
            }
            // The row's ClockState is set to Stopped after the loop, whatever the individual
            // clocks ended up doing.
            row.ClockState = "Stopped";
            UpdateClockButton(row);
        }
        // Returning true tells the caller the transition was started.
        return true;
    }
}
