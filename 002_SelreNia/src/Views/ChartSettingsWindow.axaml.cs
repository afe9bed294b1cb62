/*
 * Holds a working copy of a chart module's data source, series, colours, legend size and data
 * animation in private fields, and Initialize seeds them before the dialog is used. Each control
 * handler writes its value into those fields and calls PushLive, which hands a fresh
 * ChartSettingsData snapshot to the caller's live callback. The _isInitializing flag keeps
 * programmatic control writes from updating fields or pushing snapshots. Loading runs through
 * DataSourceReader and ChartDataReader and replaces series and names only when data came back.
 * Closing sends back the snapshot taken in Initialize unless OK has already pushed the final state
 * and called the commit callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

/// <summary>
/// Settings dialog of a chart module: the data source (Excel file, folder or
/// Google Sheet) and the automatic refresh behaviour. The chart is redrawn live
/// while the dialog is open; OK keeps the changes, Cancel restores the
/// previous settings.
/// </summary>
public partial class ChartSettingsWindow : Window
{
    /// <summary>
    /// The combo box shows only the labels, so an entry's position in this array is what ties a
    /// selected index to its stored value.
    /// </summary>
    private static readonly (string Label, string Value)[] DataAnimOptions =
    {
        ("None", "None"),
        ("Draw in", "DrawIn"),
        ("Fade", "Fade"),
    };

    /// <summary>
    /// Receives a full snapshot on every edit, on OK, and the initial snapshot again when the
    /// window closes without OK.
    /// </summary>
    private Action<ChartSettingsData>? _onLive;
    /// <summary>
    /// Takes no data and is called only from OnOk, after the final live push.
    /// </summary>
    private Action? _onCommit;
    private DataSourceConfig _source = new();
    private List<string> _names = new();
    private List<List<double?>> _series = new();
    private List<string> _colors = new();
    private string _background = "#FFFFFFFF";
    private double _legendFontSize = 18;
    private string _dataAnimType = "None";
    private double _dataAnimDuration = 500;
    /// <summary>
    /// Built at the end of Initialize; null means Initialize never ran, so closing has nothing to
    /// restore.
    /// </summary>
    private ChartSettingsData? _initial;
    /// <summary>
    /// Set while fields and controls are written from code, so the change handlers those writes
    /// trigger neither overwrite fields nor push snapshots.
    /// </summary>
    private bool _isInitializing;
    private bool _skipRestoreOnClose;

    public ChartSettingsWindow()
    {
        InitializeComponent();
        // Registered for the tunnel phase with handledEventsToo, so these handlers run even when
        // the wheel event was already marked handled.
        NudSeconds.AddHandler(PointerWheelChangedEvent, OnSecondsPointerWheel, RoutingStrategies.Tunnel, handledEventsToo: true);
        NudLegendFontSize.AddHandler(PointerWheelChangedEvent, OnStepPointerWheel, RoutingStrategies.Tunnel, handledEventsToo: true);
        NudDataAnimDuration.AddHandler(PointerWheelChangedEvent, OnDurationPointerWheel, RoutingStrategies.Tunnel, handledEventsToo: true);
        CmbDataAnim.ItemsSource = DataAnimOptions.Select(o => o.Label).ToList();
        Closing += OnWindowClosing;
    }

    public void Initialize(ModuleItem m, Action<ChartSettingsData> onLive, Action onCommit)
    {
        // Raised first so that every control assignment below stays silent.
        _isInitializing = true;
        _onLive = onLive;
        _onCommit = onCommit;

        _source = new DataSourceConfig
        {
            Kind = m.ChartSourceKind,
            Location = (m.ChartSourceLocation ?? "").Trim().Trim('"'),
            FirstRowIsHeader = m.ChartHeaderRow,
            AutoRefresh = m.ChartAutoRefresh,
            RefreshSeconds = m.ChartRefreshSeconds,
            RefreshOnlyOnChange = m.ChartRefreshOnlyOnChange,
            RefreshPaused = m.ChartRefreshPaused,
        };
        // New lists, so edits in the dialog do not touch the module's own lists; changes reach the
        // module only through the callbacks.
        _names = new List<string>(m.ChartSeriesNames);
        _colors = new List<string>(m.ChartSeriesColors);
        _series = ChartSpec.FromTextList(m.ChartSeriesData);
        _background = m.ChartBackgroundColor;
        _legendFontSize = m.ChartLegendFontSize;
        _dataAnimType = m.ChartDataAnimType;
        _dataAnimDuration = m.ChartDataAnimDuration;

        // FindIndex returns -1 for an unknown stored type, which falls back to the first option.
        int animIndex = Array.FindIndex(DataAnimOptions, o => o.Value == _dataAnimType);
        CmbDataAnim.SelectedIndex = animIndex >= 0 ? animIndex : 0;
        // Only the displayed value is clamped to 100..5000; a stored 50 shows as 100 while
        // _dataAnimDuration stays 50 until the user changes the field.
        NudDataAnimDuration.Value = (decimal)Math.Clamp(_dataAnimDuration, 100, 5000);
        UpdateDataAnimControls();

        CbHeaderRow.IsChecked = _source.FirstRowIsHeader;
        CbAutoRefresh.IsChecked = _source.AutoRefresh;
        CbOnlyOnChange.IsChecked = _source.RefreshOnlyOnChange;
        NudLegendFontSize.Value = (decimal)Math.Clamp(_legendFontSize, 6, 200);
        // The limits for this source kind are set before the value is written, so
        // EffectiveRefreshSeconds is clamped into the correct range.
        ApplyRefreshLimits();
        NudSeconds.Value = (decimal)_source.EffectiveRefreshSeconds;
        UpdateAutoRefreshControls();
        UpdateSourceDisplay();
        UpdateColorPreview();
        BuildSeriesRows();
        UpdateInfo();

        // Taken after BuildSeriesRows, so the snapshot already includes any default colours that
        // EnsureColorList added.
        _initial = BuildData();
        _isInitializing = false;
    }

    private async void OnBrowse(object? sender, RoutedEventArgs e)
    {
        // TryLoadSourceAsync is passed as the loader for candidate sources; it swaps _source in
        // place when a load succeeds.
        var config = await DataSourceWindow.ShowAsync(
            this,
            _source,
            TryLoadSourceAsync,
            compact: true,
            allowFolder: true);

        // Only the null check uses the returned config; the display and limits below are read from
        // _source.
        if (config == null) return;
        UpdateSourceDisplay();
        // The flag stops OnRefreshSecondsChanged from reacting to this programmatic write, so only
        // the single PushLive at the end fires.
        _isInitializing = true;
        ApplyRefreshLimits();
        NudSeconds.Value = (decimal)_source.EffectiveRefreshSeconds;
        UpdateAutoRefreshControls();
        _isInitializing = false;
        PushLive();
    }

    private async Task<string?> TryLoadSourceAsync(DataSourceConfig candidate)
    {
        // The candidate takes the current header setting and becomes _source for the load; on any
        // error the previous source is restored, so a failed candidate never stays current.
        DataSourceConfig previous = _source;
        candidate.FirstRowIsHeader = CbHeaderRow.IsChecked == true;
        _source = candidate;
        string? error = await LoadSourceAsync();
        if (error != null) _source = previous;
        return error;
    }

    private async void OnReload(object? sender, RoutedEventArgs e)
    {
        // Checking availability first gives a "not found" message instead of a read exception; the
        // chart is pushed only when the load returned no error.
        if (!await DataSourceReader.IsAvailableAsync(_source))
        {
            ShowError("Data source not found: " + _source.Location);
            return;
        }
        if (await LoadSourceAsync() == null) PushLive();
    }

    private async void OnHeaderRowChanged(object? sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        _source.FirstRowIsHeader = CbHeaderRow.IsChecked == true;
        // Reloads only when the source is reachable, but the rows are rebuilt regardless because
        // SeriesLabel depends on FirstRowIsHeader.
        if (await DataSourceReader.IsAvailableAsync(_source)) await LoadSourceAsync();
        BuildSeriesRows();
        PushLive();
    }

    /// <summary>
    /// Reloads and rebuilds the data. Returns an error message, or null.
    /// </summary>
    private async Task<string?> LoadSourceAsync()
    {
        try
        {
            var (rawRows, rawCols, rawCells, _) = await DataSourceReader.ReadAsync(_source, shared: false);
            var (names, series) = ChartDataReader.Build(rawRows, rawCols, rawCells, _source.FirstRowIsHeader);
            // An empty result counts as an error and leaves the previous series and names in
            // place.
            if (series.Count == 0)
            {
                const string message = "The selected data source contains no data.";
                ShowError(message);
                return message;
            }
            _series = series;
            _names = names;
            // An earlier error message is hidden only after a successful load.
            TxtError.IsVisible = false;
            BuildSeriesRows();
            UpdateInfo();
            return null;
        }
        catch (Exception ex)
        {
            string message = "Failed to read the data source: " + ex.Message;
            ShowError(message);
            return message;
        }
    }

    private void UpdateSourceDisplay()
    {
        // A Google Sheet shows its full location, a folder shows its display name with a marker,
        // and a file shows only its name; the tooltip always carries the full location.
        TxtSourceLocation.Text = _source.Kind == "GoogleSheet" ? _source.Location
            : _source.IsFolder ? _source.DisplayName + " (latest file)"
            : System.IO.Path.GetFileName(_source.Location);
        ToolTip.SetTip(TxtSourceLocation, _source.Location);
    }

    private void UpdateInfo()
    {
        if (_series.Count == 0)
        {
            TxtInfo.Text = "No data loaded.";
            return;
        }
        // Points is the length of the longest series; series of 10 and 12 values show "Points:
        // 12".
        int points = _series.Max(s => s.Count);
        TxtInfo.Text = $"Series: {_series.Count}   Points: {points}";
    }

    private void ShowError(string message)
    {
        TxtError.Text = message;
        TxtError.IsVisible = true;
    }

    // ---------------------------------------------------------- refresh UI

    private void OnAutoRefreshChanged(object? sender, RoutedEventArgs e)
    {
        // Runs before the init check, so the enabled state follows the checkbox during Initialize
        // as well.
        UpdateAutoRefreshControls();
        if (_isInitializing) return;
        _source.AutoRefresh = CbAutoRefresh.IsChecked == true;
        PushLive();
    }

    private void OnRefreshSecondsChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_isInitializing) return;
        // A cleared field falls back to 2 seconds.
        _source.RefreshSeconds = (double)(NudSeconds.Value ?? 2);
        PushLive();
    }

    private void OnOnlyOnChangeChanged(object? sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        _source.RefreshOnlyOnChange = CbOnlyOnChange.IsChecked == true;
        PushLive();
    }

    private void OnPauseRefresh(object? sender, RoutedEventArgs e)
    {
        // The pause state lives only in _source and the button caption; each click flips it.
        _source.RefreshPaused = !_source.RefreshPaused;
        UpdateAutoRefreshControls();
        if (_isInitializing) return;
        PushLive();
    }

    private void ApplyRefreshLimits()
    {
        // A minimum of 0.5 gives an increment of 0.1 and the text "(0.5 - 60)"; a minimum of 2
        // gives an increment of 0.5 and "(2 - 60)". The current value is then clamped into the new
        // range.
        double minimum = DataSourceConfig.MinRefreshSeconds(_source.Kind, _source.Location);
        NudSeconds.Minimum = (decimal)minimum;
        NudSeconds.Maximum = 60;
        NudSeconds.Increment = minimum < 1 ? 0.1M : 0.5M;
        if (NudSeconds.Value is { } value)
            NudSeconds.Value = Math.Clamp(value, NudSeconds.Minimum, NudSeconds.Maximum);
        TxtRange.Text = $"({minimum:0.#} - 60)";
    }

    private void UpdateAutoRefreshControls()
    {
        // Guards against being called before the named controls exist.
        if (NudSeconds == null) return;
        bool auto = CbAutoRefresh.IsChecked == true;
        // Seconds are editable only while auto refresh is on and not paused; the pause button
        // needs only auto refresh.
        NudSeconds.IsEnabled = auto && !_source.RefreshPaused;
        BtnPauseRefresh.IsEnabled = auto;
        BtnPauseRefresh.Content = _source.RefreshPaused ? "Resume" : "Pause";
    }

    // ---------------------------------------------------------- series rows

    private void BuildSeriesRows()
    {
        // Rows are rebuilt from scratch and capped at six, and only those six are given colours.
        SeriesPanel.Children.Clear();
        int visible = Math.Min(_series.Count, 6);
        TxtSeriesHint.IsVisible = visible == 0;
        if (visible == 0) return;
        EnsureColorList(visible);

        for (int i = 0; i < visible; i++)
        {
            // A per-iteration copy, so each click handler captures its own series index.
            int index = i;
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto") };
            row.Children.Add(new TextBlock
            {
                Text = SeriesLabel(index),
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            });
            var preview = new Border
            {
                Width = 80,
                Height = 14,
                BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6C7086"), 1),
                BorderThickness = new Avalonia.Thickness(1),
                Background = SafeBrush(_colors[index]),
            };
            var pick = new Button { Width = 110, Height = 28, Content = preview };
            pick.Click += (_, _) => PickSeriesColor(index, preview);
            Grid.SetColumn(pick, 2);
            row.Children.Add(pick);
            SeriesPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Series names come from the first row when "Use first row as column
    /// names" is on; columns below the named ones keep a neutral label
    /// instead of borrowing a headline of the wrong column.
    /// </summary>
    private string SeriesLabel(int index)
    {
        if (_source.FirstRowIsHeader && index < _names.Count && !string.IsNullOrWhiteSpace(_names[index]))
            return _names[index];
        return "Column " + (index + 1);
    }

    private void EnsureColorList(int count)
    {
        // With 2 colours and a count of 5, entries 2, 3 and 4 take DefaultColors at those
        // positions, wrapping by its length; empty entries are then replaced by the default for
        // the same index.
        while (_colors.Count < count)
            _colors.Add(ChartSpec.DefaultColors[_colors.Count % ChartSpec.DefaultColors.Length]);
        for (int i = 0; i < count; i++)
            if (string.IsNullOrEmpty(_colors[i]))
                _colors[i] = ChartSpec.DefaultColors[i % ChartSpec.DefaultColors.Length];
    }

    private void PickSeriesColor(int index, Border preview)
    {
        var start = Avalonia.Media.Color.TryParse(_colors[index], out var color) ? color : Avalonia.Media.Colors.Red;
        ColorPickerDialog.Show(this, start, picked =>
        {
            // Stored as #AARRGGBB hex, e.g. opaque red becomes #FFFF0000; only this row's preview
            // is repainted.
            _colors[index] = $"#{picked.A:X2}{picked.R:X2}{picked.G:X2}{picked.B:X2}";
            preview.Background = SafeBrush(_colors[index]);
            PushLive();
        });
    }

    private void OnBackgroundColor(object? sender, RoutedEventArgs e)
    {
        var start = Avalonia.Media.Color.TryParse(_background, out var color) ? color : Avalonia.Media.Colors.White;
        ColorPickerDialog.Show(this, start, picked =>
        {
            _background = $"#{picked.A:X2}{picked.R:X2}{picked.G:X2}{picked.B:X2}";
            UpdateColorPreview();
            PushLive();
        });
    }

    private void OnLegendFontSizeChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_isInitializing) return;
        // A cleared field falls back to 18.
        _legendFontSize = (double)(NudLegendFontSize.Value ?? 18);
        PushLive();
    }

    private void UpdateColorPreview()
    {
        BackgroundColorPreview.Background = SafeBrush(_background);
    }

    private void OnDataAnimChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The clamp maps a cleared selection (-1) to the first option. The field is set before the
        // init check, so it stays in step with the combo box even during Initialize.
        int index = Math.Clamp(CmbDataAnim.SelectedIndex, 0, DataAnimOptions.Length - 1);
        _dataAnimType = DataAnimOptions[index].Value;
        UpdateDataAnimControls();
        if (_isInitializing) return;
        PushLive();
    }

    private void OnDataAnimDurationChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_isInitializing) return;
        _dataAnimDuration = (double)(NudDataAnimDuration.Value ?? 500);
        PushLive();
    }

    private void UpdateDataAnimControls()
    {
        // Guards against being called before the control exists.
        if (NudDataAnimDuration == null) return;
        NudDataAnimDuration.IsEnabled = _dataAnimType != "None";
    }

    private static Avalonia.Media.IBrush SafeBrush(string? value)
    {
        // Null is treated as opaque white; a string that fails to parse yields a transparent
        // brush.
        try { return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(value ?? "#FFFFFFFF")); }
        catch { return Avalonia.Media.Brushes.Transparent; }
    }

    /// <summary>
    /// The numeric fields can be scrolled with the mouse wheel:
    /// plain scroll = normal step, Ctrl = larger step, Shift = largest step.
    /// </summary>
    private void OnSecondsPointerWheel(object? sender, PointerWheelEventArgs e)
        => StepWheel(sender, e,
            fine: (sender as NumericUpDown)?.Increment ?? 0.5M,
            coarse: 5M, xfine: 10M);

    private void OnStepPointerWheel(object? sender, PointerWheelEventArgs e)
        => StepWheel(sender, e, fine: 1M, coarse: 5M, xfine: 10M);

    private void OnDurationPointerWheel(object? sender, PointerWheelEventArgs e)
        => StepWheel(sender, e, fine: 50M, coarse: 100M, xfine: 250M);

    private static void StepWheel(object? sender, PointerWheelEventArgs e, decimal fine, decimal coarse, decimal xfine)
    {
        // Disabled fields ignore the wheel, e.g. the seconds field while refresh is paused.
        if (sender is not NumericUpDown n || !n.IsEffectivelyEnabled) return;
        // Control is tested first, so Ctrl+Shift uses the coarse step.
        decimal step =
            e.KeyModifiers.HasFlag(KeyModifiers.Control) ? coarse :
            e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? xfine : fine;
        // A null value counts as 0; with Value 2, a fine step of 0.5 and an upward scroll, the
        // result is 2.5, then clamped to the control's range.
        decimal value = (n.Value ?? 0) + (e.Delta.Y > 0 ? step : -step);
        if (value < n.Minimum) value = n.Minimum;
        if (value > n.Maximum) value = n.Maximum;
        n.Value = value;
        // Marking the event handled keeps it from later handlers that skip handled events.
        e.Handled = true;
    }

    /// <summary>
    /// The lists are copied and the source goes through Clone, so a snapshot such as _initial keeps
    /// its own lists when later edits change the fields.
    /// </summary>
    private ChartSettingsData BuildData() => new()
    {
        Source = _source.Clone(),
        SeriesNames = new List<string>(_names),
        Series = _series.Select(s => new List<double?>(s)).ToList(),
        SeriesColors = new List<string>(_colors),
        BackgroundColor = _background,
        LegendFontSize = _legendFontSize,
        DataAnimType = _dataAnimType,
        DataAnimDuration = _dataAnimDuration,
    };

    private void PushLive()
    {
        if (_isInitializing) return;
        _onLive?.Invoke(BuildData());
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // Set before Close, so OnWindowClosing leaves the final state in place; the final live
        // push runs before the commit.
        _skipRestoreOnClose = true;
        _onLive?.Invoke(BuildData());
        _onCommit?.Invoke();
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Any close other than OK, such as Cancel or the title bar, pushes the initial snapshot
        // back.
        if (_skipRestoreOnClose || _initial == null) return;
        // Any other close path (Cancel, title bar X) discards the live edits.
        _onLive?.Invoke(_initial);
    }
}
