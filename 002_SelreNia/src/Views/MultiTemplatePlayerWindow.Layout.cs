/*
 * Builds the multi-template player window's control tree in code: window size, icon-button styles,
 * and a three-row grid of header switches with a scaled preview, a scrolling drop area, and footer
 * buttons. Each named control is kept in a field and registered in one name scope, which is
 * attached to the window and completed last.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using SelreNia.Controls;

namespace SelreNia.Views;

/// <summary>
/// The multi-template player window: a header with the preview / list-grid / compact switches
/// and a scaled 1920×1080 preview box, a drop area holding the template rows (list) or cards
/// (grid), and a footer with the add / save list / load list buttons and the all-stop button.
/// </summary>
public partial class MultiTemplatePlayerWindow : Window
{
    #region Named controls

    private CustomToggle TogglePlayerPreview = null!;
    private TextBlock LblListView = null!;
    private CustomToggle ToggleViewMode = null!;
    private TextBlock LblGridView = null!;
    private StackPanel CompactSwitch = null!;
    private CustomToggle ToggleCompactCards = null!;
    private TextBlock LblCompactCards = null!;
    private Border PlayerPreviewBox = null!;
    private Border PlayerPreviewBackground = null!;
    /// <summary>
    /// Fixed at 1920×1080 inside a uniform Viewbox, so content placed in those coordinates scales
    /// down into the 597×335 preview box.
    /// </summary>
    private Canvas PlayerPreviewCanvas = null!;
    private Border DropArea = null!;
    /// <summary>
    /// RowList, CardList and EmptyHint share one Panel and overlap; CardList starts hidden, so list
    /// view shows first.
    /// </summary>
    private StackPanel RowList = null!;
    private WrapPanel CardList = null!;
    private TextBlock EmptyHint = null!;
    private Button BtnAllOut = null!;
    private Button BtnAdd = null!;
    private Button BtnSaveList = null!;
    private Button BtnLoadList = null!;

    #endregion

    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        IBrush mutedText = Brush.Parse("#FFA6ADC8");

        Title = "Multi Template";
        Width = 630;
        Height = 625;
        MinWidth = 630;
        MinHeight = 200;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        DragDrop.SetAllowDrop(this, true);
        Background = Brush.Parse("#FF0F131E");

        Resources["PreviewBoxW"] = 597d;
        Resources["PreviewBoxH"] = 335d;

        // Icon buttons: transparent background, hover / pressed keep the button's own background.
        var iconStyle = new Style(x => x.OfType<Button>().Class("icon"));
        iconStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        Styles.Add(iconStyle);

        var iconHoverStyle = new Style(x => x.OfType<Button>().Class("icon").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        iconHoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, AncestorButtonBackground()));
        Styles.Add(iconHoverStyle);

        var iconPressedStyle = new Style(x => x.OfType<Button>().Class("icon").Class(":pressed")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        iconPressedStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, AncestorButtonBackground()));
        Styles.Add(iconPressedStyle);

        var iconDisabledStyle = new Style(x => x.OfType<Button>().Class("icon").Class(":disabled")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        iconDisabledStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
        Styles.Add(iconDisabledStyle);

        var root = new Grid
        {
            Margin = new Thickness(16, 7, 16, 7),
            RowDefinitions = new RowDefinitions("Auto,*,Auto")
        };
        Content = root;

        // Header: switches + preview box
        var header = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var switches = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        header.Children.Add(switches);

        TogglePlayerPreview = new CustomToggle
        {
            Name = "TogglePlayerPreview",
            IsChecked = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(TogglePlayerPreview, "Előnézet megjelenítése");
        nameScope.Register("TogglePlayerPreview", TogglePlayerPreview);
        switches.Children.Add(TogglePlayerPreview);

        switches.Children.Add(new TextBlock
        {
            Text = "Preview",
            Foreground = mutedText,
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });

        var viewModeSwitch = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 0, 0)
        };
        switches.Children.Add(viewModeSwitch);

        LblListView = new TextBlock
        {
            Name = "LblListView",
            Text = "List",
            Foreground = mutedText,
            FontSize = 11,
            Width = 26,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameScope.Register("LblListView", LblListView);
        viewModeSwitch.Children.Add(LblListView);

        ToggleViewMode = new CustomToggle
        {
            Name = "ToggleViewMode",
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(ToggleViewMode, "Switch the template list between List and Grid layout");
        nameScope.Register("ToggleViewMode", ToggleViewMode);
        viewModeSwitch.Children.Add(ToggleViewMode);

        LblGridView = new TextBlock
        {
            Name = "LblGridView",
            Text = "Grid",
            Foreground = mutedText,
            FontSize = 11,
            Width = 26,
            TextAlignment = TextAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameScope.Register("LblGridView", LblGridView);
        viewModeSwitch.Children.Add(LblGridView);

        CompactSwitch = new StackPanel
        {
            Name = "CompactSwitch",
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0)
        };
        nameScope.Register("CompactSwitch", CompactSwitch);
        switches.Children.Add(CompactSwitch);

        ToggleCompactCards = new CustomToggle
        {
            Name = "ToggleCompactCards",
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(ToggleCompactCards, "Compact cards: hide the clock and data source controls");
        nameScope.Register("ToggleCompactCards", ToggleCompactCards);
        CompactSwitch.Children.Add(ToggleCompactCards);

        LblCompactCards = new TextBlock
        {
            Name = "LblCompactCards",
            Text = "Compact",
            Foreground = mutedText,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameScope.Register("LblCompactCards", LblCompactCards);
        CompactSwitch.Children.Add(LblCompactCards);

        PlayerPreviewBox = new Border
        {
            Name = "PlayerPreviewBox",
            BorderBrush = Brush.Parse("#FF585B70"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Width = (double)Resources["PreviewBoxW"]!,
            Height = (double)Resources["PreviewBoxH"]!,
            ClipToBounds = true
        };
        nameScope.Register("PlayerPreviewBox", PlayerPreviewBox);
        header.Children.Add(PlayerPreviewBox);

        var previewGrid = new Grid();
        PlayerPreviewBox.Child = previewGrid;

        PlayerPreviewBackground = new Border
        {
            Name = "PlayerPreviewBackground",
            Background = Brushes.Black
        };
        nameScope.Register("PlayerPreviewBackground", PlayerPreviewBackground);
        previewGrid.Children.Add(PlayerPreviewBackground);

        var previewViewbox = new Viewbox { Stretch = Stretch.Uniform };
        previewGrid.Children.Add(previewViewbox);

        PlayerPreviewCanvas = new Canvas
        {
            Name = "PlayerPreviewCanvas",
            Width = 1920,
            Height = 1080,
            ClipToBounds = true,
            Background = Brushes.Transparent
        };
        nameScope.Register("PlayerPreviewCanvas", PlayerPreviewCanvas);
        previewViewbox.Child = PlayerPreviewCanvas;

        // Drop area: template rows (list) / cards (grid)
        DropArea = new Border
        {
            Name = "DropArea",
            BorderBrush = Brush.Parse("#FF45475A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4),
            Background = Brush.Parse("#FF181825")
        };
        Grid.SetRow(DropArea, 1);
        nameScope.Register("DropArea", DropArea);
        root.Children.Add(DropArea);

        var scrollViewer = new ScrollViewer();
        DropArea.Child = scrollViewer;

        var listHost = new Panel();
        scrollViewer.Content = listHost;

        RowList = new StackPanel
        {
            Name = "RowList",
            Spacing = 6
        };
        nameScope.Register("RowList", RowList);
        listHost.Children.Add(RowList);

        CardList = new WrapPanel
        {
            Name = "CardList",
            IsVisible = false
        };
        nameScope.Register("CardList", CardList);
        listHost.Children.Add(CardList);

        EmptyHint = new TextBlock
        {
            Name = "EmptyHint",
            Text = "Drag the .selreniatemplate files here.",
            Foreground = Brush.Parse("#FF6C7086"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 40, 0, 0),
            FontSize = 14
        };
        nameScope.Register("EmptyHint", EmptyHint);
        listHost.Children.Add(EmptyHint);

        // Footer
        var footer = new DockPanel { Margin = new Thickness(0, 7, 0, 0) };
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);

        BtnAllOut = new Button
        {
            Name = "BtnAllOut",
            Content = "All stop",
            Padding = new Thickness(8, 4, 8, 4),
            Background = Brush.Parse("#FFD93025"),
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold
        };
        BtnAllOut.Click += OnAllOut;
        DockPanel.SetDock(BtnAllOut, Dock.Right);
        nameScope.Register("BtnAllOut", BtnAllOut);
        footer.Children.Add(BtnAllOut);

        var listButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        footer.Children.Add(listButtons);

        BtnAdd = new Button
        {
            Name = "BtnAdd",
            Content = "Add template…",
            Padding = new Thickness(8, 4, 8, 4)
        };
        BtnAdd.Click += OnAddTemplate;
        nameScope.Register("BtnAdd", BtnAdd);
        listButtons.Children.Add(BtnAdd);

        BtnSaveList = new Button
        {
            Name = "BtnSaveList",
            Content = "Save list…",
            Padding = new Thickness(8, 4, 8, 4)
        };
        BtnSaveList.Click += OnSaveList;
        nameScope.Register("BtnSaveList", BtnSaveList);
        listButtons.Children.Add(BtnSaveList);

        BtnLoadList = new Button
        {
            Name = "BtnLoadList",
            Content = "Load list…",
            Padding = new Thickness(8, 4, 8, 4)
        };
        BtnLoadList.Click += OnLoadList;
        nameScope.Register("BtnLoadList", BtnLoadList);
        listButtons.Children.Add(BtnLoadList);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Gives the content presenter the Background of its nearest Button ancestor, so hover and
    /// pressed keep the button's own colour.
    /// </summary>
    private static Binding AncestorButtonBackground() => new("Background")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
    };
}
