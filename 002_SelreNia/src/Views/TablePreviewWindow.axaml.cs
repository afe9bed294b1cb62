/*
 * Shows a table as a grid of read-only cells and lets each row and column be recolored in place.
 * Initialize stores the data and builds the grid, so a window made only with the constructor shows
 * nothing. Header buttons either open a color picker or reset, and both end in SetColor. SetColor
 * writes into the row or column list, repaints that header's swatch and every cell, then reports
 * the change. The color lists are the caller's own List objects, not copies, so edits made here
 * are visible to the caller too.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace SelreNia.Views;

/// <summary>
/// Read-only preview of a title table. Row headers sit in the left
/// column, column headers in the top row.
/// Each column header (and each row header) carries a swatch + X button so the user
/// can paint that column's background without closing the window; cell colors refresh
/// live and each change is reported through the OnColorChanged callback.
/// </summary>
public partial class TablePreviewWindow : Window
{
    private int _rows;
    private int _cols;
    private Dictionary<(int, int), string> _cells = new();
    private string _backgroundColor = "#FF0048D8";
    private string _gridColor = "#FFFFFFFF";
    private List<string> _rowColors = new();
    private List<string> _colColors = new();
    /// <summary>
    /// Receives (isRow, 1-based index, "#AARRGGBB" hex); after a reset the hex argument is null.
    /// </summary>
    private System.Action<bool, int, string>? _onColorChanged;

    /// <summary>
    /// Keyed by the same 1-based row and column used in the grid, so RefreshCellColors can repaint
    /// every cell without rebuilding it.
    /// </summary>
    private readonly Dictionary<(int Row, int Col), Border> _cellBorders = new();
    /// <summary>
    /// Keyed by header index, so SetColor can repaint the swatch of the header that changed.
    /// </summary>
    private readonly Dictionary<int, Border> _rowSwatches = new();
    private readonly Dictionary<int, Border> _colSwatches = new();

    public TablePreviewWindow()
    {
        InitializeComponent();
    }

    public void Initialize(
        int rows, int cols,
        Dictionary<(int, int), string> cells,
        string backgroundColor,
        string gridColor,
        List<string> rowColors, List<string> colColors,
        System.Action<bool, int, string>? onColorChanged)
    {
        _rows = rows;
        _cols = cols;
        _cells = cells;
        _backgroundColor = backgroundColor;
        _gridColor = gridColor;
        _rowColors = rowColors;
        _colColors = colColors;
        _onColorChanged = onColorChanged;
        // The grid is built only here, after all fields hold the new data.
        BuildPreview();
    }

    private void BuildPreview()
    {
        // Clearing the lookup maps along with the grid keeps later refreshes from repainting
        // borders that are no longer shown.
        PreviewGrid.Children.Clear();
        PreviewGrid.RowDefinitions.Clear();
        PreviewGrid.ColumnDefinitions.Clear();
        _cellBorders.Clear();
        _rowSwatches.Clear();
        _colSwatches.Clear();

        // With zero or negative rows or columns, the grid stays empty.
        if (_rows <= 0 || _cols <= 0) return;

        // Grid column 0 and grid row 0 hold the headers, so cell (r, c) sits directly at grid row
        // r, column c with no offset.
        PreviewGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        for (int c = 0; c < _cols; c++)
            PreviewGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(130)));

        PreviewGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int r = 0; r < _rows; r++)
            PreviewGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // Column headers across the top.
        for (int c = 1; c <= _cols; c++)
        {
            var header = BuildHeader(false, c, $"{c}");
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, c);
            PreviewGrid.Children.Add(header);
        }

        // Row headers down the left, then all cells.
        for (int r = 1; r <= _rows; r++)
        {
            var rowHeader = BuildHeader(true, r, $"{r}");
            Grid.SetRow(rowHeader, r);
            Grid.SetColumn(rowHeader, 0);
            PreviewGrid.Children.Add(rowHeader);

            for (int c = 1; c <= _cols; c++)
            {
                // A missing key leaves text null, which shows as an empty cell.
                _cells.TryGetValue((r, c), out var text);
                var cell = new Border
                {
                    Height = 26,
                    BorderThickness = new Avalonia.Thickness(1),
                    BorderBrush = ParseBrush(_gridColor, Brushes.Gray),
                    Background = ParseBrush(ResolveCellColor(r, c), Brushes.Transparent),
                    Padding = new Avalonia.Thickness(4, 0)
                };
                cell.Child = new TextBlock
                {
                    Text = text ?? "",
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                PreviewGrid.Children.Add(cell);
                _cellBorders[(r, c)] = cell;
            }
        }
    }

    private Control BuildHeader(bool isRow, int index, string text)
    {
        var swatch = new Border
        {
            Width = 34,
            Height = 12,
            BorderThickness = new Avalonia.Thickness(1),
            BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF6C7086")),
            Background = ParseBrush(CurrentColor(isRow, index) ?? _backgroundColor, Brushes.Transparent)
        };
        // The swatch is recorded here so SetColor can repaint it later.
        if (isRow) _rowSwatches[index] = swatch; else _colSwatches[index] = swatch;

        var pick = new Button
        {
            Content = swatch,
            Padding = new Avalonia.Thickness(4, 2)
        };
        ToolTip.SetTip(pick, isRow ? "Row color" : "Column color");
        pick.Click += (s, e) => PickColor(isRow, index);

        var reset = new Button
        {
            Content = "X",
            Padding = new Avalonia.Thickness(6, 2)
        };
        ToolTip.SetTip(reset, "Reset to the default background color");
        // A null hex means reset: the stored entry becomes empty and the cell falls back to the
        // column color or the background.
        reset.Click += (s, e) => SetColor(isRow, index, null);

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Avalonia.Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = isRow ? HorizontalAlignment.Right : HorizontalAlignment.Center,
            Children =
            {
                new TextBlock { Text = text, Margin = new Avalonia.Thickness(0, 0, 2, 0) },
                pick,
                reset
            }
        };
    }

    private void PickColor(bool isRow, int index)
    {
        Avalonia.Media.Color start;
        // The picker starts at the current color; if that string does not parse, it starts at
        // white.
        try { start = Avalonia.Media.Color.Parse(CurrentColor(isRow, index) ?? _backgroundColor); }
        catch { start = Colors.White; }

        ColorPickerDialog.Show(this, start, color =>
        {
            // Each channel is written as two hex digits in ARGB order, e.g. A=255, R=0, G=72,
            // B=216 gives "#FF0048D8".
            SetColor(isRow, index, $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}");
        });
    }

    private void SetColor(bool isRow, int index, string? hex)
    {
        var list = isRow ? _rowColors : _colColors;
        while (list.Count < (isRow ? _rows : _cols)) list.Add("");
        // Indexes are 1-based; anything outside 1..Count is ignored, and no swatch, cell or
        // callback is touched.
        if (index < 1 || index > list.Count) return;
        list[index - 1] = hex ?? "";

        var swatch = isRow ? _rowSwatches : _colSwatches;
        if (swatch.TryGetValue(index, out var sw))
            sw.Background = ParseBrush(hex ?? _backgroundColor, Brushes.Transparent);

        // All cells are repainted, because a row change can uncover or hide column colors across
        // the whole row.
        RefreshCellColors();
        _onColorChanged?.Invoke(isRow, index, hex!);
    }

    private void RefreshCellColors()
    {
        foreach (var kv in _cellBorders)
            kv.Value.Background = ParseBrush(ResolveCellColor(kv.Key.Row, kv.Key.Col), Brushes.Transparent);
    }

    private string? CurrentColor(bool isRow, int index)
    {
        var list = isRow ? _rowColors : _colColors;
        // An empty entry counts as unset, which is how a reset is stored.
        if (index >= 1 && index <= list.Count && !string.IsNullOrEmpty(list[index - 1]))
            return list[index - 1];
        return null;
    }

    /// <summary>
    /// A row color wins over a column color, and the background applies only when neither is set;
    /// e.g. row 2 red and column 3 blue make cell (2,3) red.
    /// </summary>
    private string ResolveCellColor(int row, int col)
        => CurrentColor(true, row) ?? CurrentColor(false, col) ?? _backgroundColor;

    private static IBrush ParseBrush(string hex, IBrush fallback)
    {
        // Any string that fails to parse, an empty one included, gives the supplied fallback
        // brush.
        try { return new SolidColorBrush(Avalonia.Media.Color.Parse(hex)); }
        catch { return fallback; }
    }

    /// <summary>
    /// Each color change was already reported through the callback, so closing only closes the
    /// window.
    /// </summary>
    private void OnClose(object sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
