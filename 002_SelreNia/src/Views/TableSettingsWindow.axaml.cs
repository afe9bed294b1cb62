/*
 * Lets the user edit one table's settings: its data source and automatic refresh, spacing, font
 * size, column widths, colors, spacing animation and a highlighted row or column. Initialize must
 * be called first. It stores the callbacks, copies the item's values into fields and controls
 * while _isInitializing is set, and starts an unawaited load of the source. Loaded data flows
 * through an optional header strip and an optional sort into _rows, _cols and _cells, which feed
 * the width inputs and the preview window. Some edits reach the table at once through the live
 * callbacks; the rest wait for OK or Apply, which compare a settings fingerprint against the
 * committed one. Closing without OK replays the committed spacing, font size and widths.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ValsaRo.Licensing;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class TableSettingsWindow : Window
{
    /// <summary>
    /// Receives, in ApplySettings' order: source, rows, columns, widths, column spacing, row
    /// spacing, font size, auto order, header row, reload rows and the cells to save.
    /// </summary>
    private Action<DataSourceConfig, int, int, List<double>, double, double, int, bool, bool, bool,
        Dictionary<(int, int), string>> _onOk;
    /// <summary>
    /// Called by OnReloadData with the source, the row count read (after any header strip), the
    /// reload-rows flag and the cells.
    /// </summary>
    private Action<DataSourceConfig, int, bool, Dictionary<(int, int), string>> _onReloadData;
    /// <summary>
    /// Arguments are: whether the row combo is meant, the combo index (0 when nothing is selected),
    /// the text filter and the background filter.
    /// </summary>
    private Action<bool, int, bool, bool> _onSelectRowCol;
    private Action<string> _onGridColor;
    private Action<string> _onBackgroundColor;
    /// <summary>
    /// Forwarded unchanged from color changes made in the preview window.
    /// </summary>
    private Action<bool, int, string> _onRowColColor;
    private Action<int> _onFontSizeLive;
    /// <summary>
    /// Arguments are a flag, the animation type, the duration and the delay, as sent by
    /// OnAnimApply.
    /// </summary>
    private Action<bool, string, double, double> _onAutoAnimation;
    private Action<double, double> _onSpacingLive;
    private Action<List<double>> _onWidthsLive;
    private Action<List<double>> _onWidthsApply;
    /// <summary>
    /// The second argument is false for each live change, and true once on OK when a refresh
    /// setting changed.
    /// </summary>
    private Action<DataSourceConfig, bool> _onRefreshSettings;
    /// <summary>
    /// Set by every refresh-setting push after Initialize, so that OK sends the final call only
    /// when something changed.
    /// </summary>
    private bool _refreshDirty;

    /// <summary>
    /// Read once when the window is created. It gates the Preview button, the selection combos and
    /// filters, and the animation duration and delay spinners.
    /// </summary>
    private readonly bool _licensed = NorneTra.IsActivated;
    /// <summary>
    /// Size of the loaded data after any header strip. ShowError sets both to 0, and then Preview
    /// and Apply refuse to run.
    /// </summary>
    private int _rows, _cols;
    /// <summary>
    /// Keys are 1-based (row, column) pairs, the form that SortCellsByFirstColumn and
    /// StripHeaderRow read and write.
    /// </summary>
    private Dictionary<(int row, int col), string> _cells = new();
    /// <summary>
    /// One spinner per loaded column, in column order. Its count is compared with _cols to decide
    /// whether the inputs need rebuilding.
    /// </summary>
    private readonly List<NumericUpDown> _widthInputs = new();
    /// <summary>
    /// Size of the table as last committed, not as loaded. The selection combos are built from
    /// these values; they change on Apply or on a reload with Reload rows checked.
    /// </summary>
    private int _tableRows, _tableCols;
    /// <summary>
    /// Set while code changes the selection combos, so their change handlers do not react to that.
    /// </summary>
    private bool _isSyncingSelection;
    /// <summary>
    /// Set during Initialize and during OnBrowse's refresh reset, so handlers skip pushing values
    /// that only reflect loaded settings.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Stops OnWidthValueChanged from reacting to its own redistribution and to BuildWidthInputs'
    /// assignments.
    /// </summary>
    private bool _isAdjustingWidths;
    /// <summary>
    /// Working copy of the source. Refresh edits change it in place, and TryLoadSourceAsync
    /// replaces it.
    /// </summary>
    private DataSourceConfig _source = new();
    /// <summary>
    /// ARGB hex strings such as the ones the color pickers write; Initialize overwrites both
    /// defaults with the item's values.
    /// </summary>
    private string _gridColor = "#FFFFFFFF";
    private string _backgroundColor = "#FF0048D8";
    /// <summary>
    /// EnsureColorLists pads these with empty strings or trims them to _rows and _cols before they
    /// go to the preview window.
    /// </summary>
    private readonly List<string> _rowColors = new();
    private readonly List<string> _colColors = new();
    /// <summary>
    /// Null while no preview is open; the preview's Closed handler resets it.
    /// </summary>
    private TablePreviewWindow _previewWindow;

    // <summary>What is committed and shown on the table right now; Apply compares against it</summary>
    private string _committedFingerprint = "";
    /// <summary>
    /// Set only by OK, so the closing handler skips the rollback.
    /// </summary>
    private bool _skipRestoreOnClose;
    /// <summary>
    /// Values the table shows as committed; the closing handler sends them back through the live
    /// callbacks.
    /// </summary>
    private double _committedColSpacing, _committedRowSpacing;
    private int _committedFontSize = 24;
    private List<double> _committedWidths = new();

    /// <summary>
    /// Toggled by the pause button and copied into _source.RefreshPaused when not initializing.
    /// </summary>
    private bool _refreshPaused;

    /// <summary>
    /// The wheel handlers run in the tunnel phase and also receive events that are already handled.
    /// Each one marks the event handled after setting the new value.
    /// </summary>
    public TableSettingsWindow()
    {
        InitializeComponent();

        // Mouse-wheel steps: 1, or 5 with Ctrl and 10 with Shift
        NudColSpacing.AddHandler(PointerWheelChangedEvent, OnStepNumericPointerWheel, RoutingStrategies.Tunnel, true);
        NudRowSpacing.AddHandler(PointerWheelChangedEvent, OnStepNumericPointerWheel, RoutingStrategies.Tunnel, true);
        NudFontSize.AddHandler(PointerWheelChangedEvent, OnStepNumericPointerWheel, RoutingStrategies.Tunnel, true);

        // Subscribed here so that every way of closing the window runs the rollback check.
        Closing += OnWindowClosing;

        // The animation spinners take larger wheel steps (5, 10 with Ctrl, 50 with Shift), and the
        // seconds spinner uses its own handler.
        NudAnimDuration.AddHandler(PointerWheelChangedEvent, OnAnimNumericPointerWheel, RoutingStrategies.Tunnel, true);
        NudAnimDelay.AddHandler(PointerWheelChangedEvent, OnAnimNumericPointerWheel, RoutingStrategies.Tunnel, true);
        NudSeconds.AddHandler(PointerWheelChangedEvent, OnSecondsPointerWheel, RoutingStrategies.Tunnel, true);
    }

    /// <summary>
    /// A disabled spinner, for example an unlicensed duration, is left alone. Example: a value of
    /// 400 with Shift held and the wheel moved up becomes 450, and the result is then clamped to
    /// the spinner's Minimum and Maximum.
    /// </summary>
    private void OnAnimNumericPointerWheel(object sender, PointerWheelEventArgs e)
    {
        if (sender is not NumericUpDown nud || !nud.IsEffectivelyEnabled)
            return;

        decimal step = 5;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            step = 10;
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            step = 50;

        // An empty Value counts as 0. Any Delta.Y that is not positive steps down.
        decimal newValue = (nud.Value ?? 0) + (e.Delta.Y > 0 ? step : -step);
        if (newValue < nud.Minimum) newValue = nud.Minimum;
        if (newValue > nud.Maximum) newValue = nud.Maximum;

        nud.Value = newValue;
        e.Handled = true;
    }

    /// <summary>
    /// Example: with an Increment of 0.5, a plain wheel step up from 2 gives 2.5; with Ctrl held it
    /// gives 7, clamped to at most 60 by ApplyRefreshLimits' range.
    /// </summary>
    private void OnSecondsPointerWheel(object sender, PointerWheelEventArgs e)
    {
        if (sender is not NumericUpDown nud || !nud.IsEffectivelyEnabled)
            return;

        // A plain wheel step uses the spinner's own increment; Ctrl and Shift take bigger steps
        decimal step = nud.Increment;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            step = 5;
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            step = 10;

        decimal newValue = (nud.Value ?? 0) + (e.Delta.Y > 0 ? step : -step);
        if (newValue < nud.Minimum) newValue = nud.Minimum;
        if (newValue > nud.Maximum) newValue = nud.Maximum;

        nud.Value = newValue;
        e.Handled = true;
    }

    /// <summary>
    /// Has no enabled check. It serves the spacing, font size and column width spinners. Example: a
    /// font size of 24 with Ctrl held and the wheel moved down becomes 19.
    /// </summary>
    private void OnStepNumericPointerWheel(object sender, PointerWheelEventArgs e)
    {
        if (sender is not NumericUpDown nud)
            return;

        decimal step = e.KeyModifiers.HasFlag(KeyModifiers.Control) ? 5
            : e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1;

        decimal newValue = (nud.Value ?? 0) + (e.Delta.Y > 0 ? step : -step);
        if (newValue < nud.Minimum) newValue = nud.Minimum;
        if (newValue > nud.Maximum) newValue = nud.Maximum;

        nud.Value = newValue;
        e.Handled = true;
    }

    /// <summary>
    /// Must run before the window is used. _isInitializing is set first so the control assignments
    /// below fire their change handlers without pushing anything to the table.
    /// </summary>
    public void Initialize(
        ModuleItem item,
        Action<DataSourceConfig, int, int, List<double>, double, double, int, bool, bool, bool, Dictionary<(int, int), string>> onOk,
        Action<DataSourceConfig, int, bool, Dictionary<(int, int), string>> onReloadDataSource,
        Action<bool, int, bool, bool> onSelectRowCol,
        Action<string> onGridColor,
        Action<string> onBackgroundColor,
        Action<bool, int, string> onRowColColor,
        Action<int> onFontSizeLive,
        Action<bool, string, double, double> onAutoAnimation,
        Action<double, double> onSpacingLive,
        Action<List<double>> onWidthsLive,
        Action<List<double>> onWidthsApply,
        Action<DataSourceConfig, bool> onRefreshSettings)
    {
        _isInitializing = true;

        _onRefreshSettings = onRefreshSettings;
        _refreshDirty = false;
        _onOk = onOk;
        _onReloadData = onReloadDataSource;
        _onSelectRowCol = onSelectRowCol;
        _onGridColor = onGridColor;
        _onBackgroundColor = onBackgroundColor;
        _onRowColColor = onRowColColor;
        _onFontSizeLive = onFontSizeLive;
        _onAutoAnimation = onAutoAnimation;
        _onSpacingLive = onSpacingLive;
        _onWidthsLive = onWidthsLive;
        _onWidthsApply = onWidthsApply;

        // The committed table size, which BuildSelectionCombos uses before any data has loaded.
        _tableRows = item.TableRows;
        _tableCols = item.TableColumns;
        _gridColor = item.TableGridColor;
        _backgroundColor = item.TableBackgroundColor;

        // Kept so that closing without OK can restore these values after live previews. The widths
        // are copied into a new list rather than kept as the item's list.
        _committedColSpacing = item.TableColumnSpacing;
        _committedRowSpacing = item.TableRowSpacing;
        _committedFontSize = item.TableFontSize;
        _committedWidths = new List<double>(item.TableColumnWidths);

        _rowColors.Clear();
        _rowColors.AddRange(item.TableRowColors);
        _colColors.Clear();
        _colColors.AddRange(item.TableColumnColors);

        // The source always comes in normalized - a Windows path wrapped in quotes fails when reloading
        _source = new DataSourceConfig
        {
            Kind = item.TableSourceKind,
            Location = (item.TableSourceLocation ?? "").Trim().Trim('"'),
            FirstRowIsHeader = item.TableHeaderRow,
            AutoRefresh = item.TableAutoRefresh,
            RefreshSeconds = item.TableRefreshSeconds,
            RefreshOnlyOnChange = item.TableRefreshOnlyOnChange,
            RefreshPaused = item.TableRefreshPaused,
        };
        UpdateSourceDisplay();

        // These assignments fire their handlers. OnAutoRefreshChanged still updates the control
        // states, then returns because of _isInitializing.
        CbAutoRefresh.IsChecked = _source.AutoRefresh;
        CbOnlyOnChange.IsChecked = _source.RefreshOnlyOnChange;
        // Set before UpdateAutoRefreshControls so the pause button shows the right label.
        _refreshPaused = _source.RefreshPaused;
        // The range is set before the value, so the value is checked against this source's limits.
        ApplyRefreshLimits();
        // Show exactly what will be used - the minimum-rate rule may have changed the stored value
        NudSeconds.Value = (decimal)_source.EffectiveRefreshSeconds;
        UpdateAutoRefreshControls();

        // Clamped to the spinners' ranges; for example, a stored column spacing of 150 shows as
        // 100.
        NudColSpacing.Value = (decimal)Math.Clamp(item.TableColumnSpacing, 0, 100);
        NudRowSpacing.Value = (decimal)Math.Clamp(item.TableRowSpacing, 0, 50);
        NudFontSize.Value = Math.Clamp(item.TableFontSize, 1, 200);
        NudAnimDuration.Value = (decimal)Math.Clamp(item.TableAutoAnimDuration, 100, 2000);
        NudAnimDelay.Value = (decimal)Math.Clamp(item.TableAutoAnimDelay, 0, 1000);
        CbAutoOrder.IsChecked = item.TableAutoOrder;
        CbHeaderRow.IsChecked = item.TableHeaderRow;
        CbReloadRows.IsChecked = item.TableReloadRows;

        BtnPreview.IsEnabled = _licensed;

        // UpdateSpacingDependentControls fills CmbAnimTarget's items, and BuildAnimTypeCombo fills
        // CmbAnimType's, before ShowCurrentAutoAnimation looks the item's names up in them.
        UpdateColorPreviews();
        BuildAnimTypeCombo();
        UpdateSpacingDependentControls();
        ShowCurrentAutoAnimation(item);

        // The selection combos follow the table's current rows and columns
        BuildSelectionCombos();

        // Load the source so the fields show what is actually there
        _ = InitialSourceLoadAsync(new List<double>(item.TableColumnWidths));

        // The load may still be running at this point. When it succeeds it records the committed
        // fingerprint itself, through commitAsApplied.
        _isInitializing = false;
    }

    /// <summary>
    /// When the source is available, the loaded data and widths become the committed state.
    /// Otherwise the fingerprint is taken from the empty data and the settings as they stand.
    /// </summary>
    private async Task InitialSourceLoadAsync(List<double> widths)
    {
        if (await DataSourceReader.IsAvailableAsync(_source))
            await LoadSourceAsync(widths, commitAsApplied: true);
        else
            CommitFingerprint(); // nothing readable to show - the window still reflects the loaded settings
    }

    // ------------------------------------------------------------------
    // Automatic refresh - applied immediately, without pressing Apply
    // ------------------------------------------------------------------

    private void OnAutoRefreshChanged(object sender, RoutedEventArgs e)
    {
        // Runs even while initializing, so the enabled states follow the checkbox as it is loaded.
        UpdateAutoRefreshControls();
        if (_isInitializing) return;

        _source.AutoRefresh = CbAutoRefresh.IsChecked == true;
        PushRefreshSettings();
    }

    private void OnRefreshSecondsChanged(object sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_isInitializing) return;

        // An empty spinner is treated as 2 seconds.
        _source.RefreshSeconds = (double)(NudSeconds.Value ?? 2);
        PushRefreshSettings();
    }

    private void OnOnlyOnChangeChanged(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;

        _source.RefreshOnlyOnChange = CbOnlyOnChange.IsChecked == true;
        PushRefreshSettings();
    }

    private void OnPauseRefresh(object sender, RoutedEventArgs e)
    {
        // The toggle and the button label change even while initializing; only the push is skipped
        // then.
        _refreshPaused = !_refreshPaused;
        UpdateAutoRefreshControls();

        if (_isInitializing) return;

        _source.RefreshPaused = _refreshPaused;
        PushRefreshSettings();
    }

    /// <summary>
    /// Sends the working _source with false, meaning a live change rather than the final one.
    /// </summary>
    private void PushRefreshSettings()
    {
        _refreshDirty = true;
        _onRefreshSettings?.Invoke(_source, false);
    }

    /// <summary>
    /// Sets the seconds spinner's range and step from the source's minimum refresh interval
    /// and shows that range next to it.
    /// </summary>
    private void ApplyRefreshLimits()
    {
        // Returns early when the named controls are not set yet.
        if (NudSeconds == null || TxtRange == null)
            return;

        var min = _source.MinAllowedRefreshSeconds;
        NudSeconds.Minimum = (decimal)min;
        NudSeconds.Maximum = 60;
        // Example: a minimum of 0.5 gives a step of 0.1, and a minimum of 2 gives a step of 0.5.
        NudSeconds.Increment = min < 1 ? 0.1m : 0.5m;

        // Brings an existing value into the new range; for example, 1 becomes 2 when the minimum
        // is 2.
        if (NudSeconds.Value is decimal current)
            NudSeconds.Value = Math.Clamp(current, NudSeconds.Minimum, NudSeconds.Maximum);

        // Example: a minimum of 0.5 shows "(0.5 - 60)", and a minimum of 2 shows "(2 - 60)".
        TxtRange.Text = $"({min:0.#} - {60:0})";
    }

    private void UpdateAutoRefreshControls()
    {
        if (NudSeconds == null)
            return;

        var auto = CbAutoRefresh.IsChecked == true;
        // The seconds can be edited only while auto refresh is on and not paused; the pause button
        // needs only auto refresh.
        NudSeconds.IsEnabled = auto && !_refreshPaused;
        BtnPauseRefresh.IsEnabled = auto;
        BtnPauseRefresh.Content = _refreshPaused ? "Resume" : "Pause";
    }

    private void UpdateSourceDisplay()
    {
        // A "GoogleSheet" source shows its full location, a folder shows its display name with
        // "(latest file)", and anything else shows just the file name. The tooltip always holds
        // the full location.
        TxtSourceLocation.Text = _source.Kind == "GoogleSheet" ? _source.Location
            : _source.IsFolder ? _source.DisplayName + " (latest file)"
            : Path.GetFileName(_source.Location);

        ToolTip.SetTip(TxtSourceLocation, _source.Location);
    }

    private void UpdateColorPreviews()
    {
        // A parse failure stops at that point, so that preview and any later one keep their
        // previous brush.
        try
        {
            GridColorPreview.Background = new SolidColorBrush(Color.Parse(_gridColor));
            BackgroundColorPreview.Background = new SolidColorBrush(Color.Parse(_backgroundColor));
        }
        catch
        {
        }
    }

    private void BuildAnimTypeCombo()
    {
        // Runs only once, so later calls keep the items and the current selection.
        if (CmbAnimType.ItemsSource != null)
            return;

        CmbAnimType.ItemsSource = new List<string> { "None", "Fade", "Rotate", "Slide", "Wipe", "Zoom" };
        CmbAnimType.SelectedIndex = 0;
    }

    /// <summary>
    /// A name that is not in the list leaves that combo's selection as it was.
    /// </summary>
    private void ShowCurrentAutoAnimation(ModuleItem item)
    {
        if (CmbAnimTarget.ItemsSource is List<string> targets)
        {
            int newIndex = targets.IndexOf(item.TableAutoAnimTarget);
            if (newIndex >= 0)
                CmbAnimTarget.SelectedIndex = newIndex;
        }

        if (CmbAnimType.ItemsSource is List<string> types)
        {
            int newIndex = types.IndexOf(item.TableAutoAnimType);
            if (newIndex >= 0)
                CmbAnimType.SelectedIndex = newIndex;
        }
    }

    // ------------------------------------------------------------------
    // Individual spacing rules
    // ------------------------------------------------------------------

    private void UpdateSpacingDependentControls()
    {
        // Returns early when the named controls are not set yet.
        if (CmbAnimTarget == null || BtnGridColor == null)
            return;

        double colSpacing = (double)(NudColSpacing.Value ?? 0);
        double rowSpacing = (double)(NudRowSpacing.Value ?? 0);

        // The grid color button works only when both spacings are 0.
        BtnGridColor.IsEnabled = colSpacing == 0 && rowSpacing == 0;

        bool individualSpacing = colSpacing > 0 || rowSpacing > 0;
        // The target list is rebuilt from the spacings. Example: a column spacing of 5 and a row
        // spacing of 0 give [None, Column]. The previous choice is kept if it is still listed;
        // otherwise the combo falls back to None.
        var mode = new List<string>(2) { "None" };
        if (colSpacing > 0) mode.Add("Column");
        if (rowSpacing > 0) mode.Add("Row");

        string currentSelection = CmbAnimTarget.SelectedItem as string ?? "None";
        CmbAnimTarget.ItemsSource = mode;
        int newIndex = mode.IndexOf(currentSelection);
        CmbAnimTarget.SelectedIndex = newIndex >= 0 ? newIndex : 0;

        CmbAnimTarget.IsEnabled = individualSpacing;
        CmbAnimType.IsEnabled = individualSpacing;
        NudAnimDuration.IsEnabled = individualSpacing && _licensed;
        NudAnimDelay.IsEnabled = individualSpacing && _licensed;
        BtnAnimApply.IsEnabled = individualSpacing;
    }

    /// <summary>
    /// The dependent controls update even during initialization. The Apply state and the live
    /// spacing push wait until initialization is over.
    /// </summary>
    private void OnSpacingChanged(object sender, NumericUpDownValueChangedEventArgs e)
    {
        UpdateSpacingDependentControls();
        // Spacing decides whether the background filter can apply
        UpdateBackgroundFilterEnabled();

        if (_isInitializing) return;

        UpdateApplyState();
        _onSpacingLive?.Invoke((double)(NudColSpacing.Value ?? 0),
            (double)(NudRowSpacing.Value ?? 0));
    }

    private void OnSettingsFlagChanged(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        UpdateApplyState();
    }

    /// <summary>
    /// During initialization nothing is compared or pushed.
    /// </summary>
    private void OnFontSizeChanged(object sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_isInitializing) return;

        UpdateApplyState();

        // Show the new font size on the table right away
        _onFontSizeLive?.Invoke((int)(NudFontSize.Value ?? 24));
    }

    /// <summary>
    /// Works on the loaded _rows, _cols and _cells, not on the committed table.
    /// </summary>
    private void OnPreview(object sender, RoutedEventArgs e)
    {
        // Shows the loaded data, even before the settings are applied
        if (_rows <= 0 || _cols <= 0)
        {
            ShowError("Load a valid Excel file first.");
            return;
        }

        // Pads or trims the color lists to the loaded size before the preview window receives
        // them.
        EnsureColorLists();

        // A second press when preview window is open, brings focus there
        if (_previewWindow != null && _previewWindow.IsVisible)
        {
            RefreshPreviewWindow();
            _previewWindow.Activate();
            return;
        }

        _previewWindow = new TablePreviewWindow();
        // Clearing the field on close makes the next press create a new window.
        _previewWindow.Closed += (_, _) => _previewWindow = null;

        RefreshPreviewWindow();
        _previewWindow.Show(this);
    }

    private void RefreshPreviewWindow()
    {
        // Passes the current fields along with the callback the preview uses to report color
        // changes.
        _previewWindow?.Initialize(_rows, _cols, _cells, _backgroundColor, _gridColor,
            _rowColors, _colColors, OnPreviewColorChanged);
    }

    // Keeps the table and the settings window in step with a color set from the preview
    private void OnPreviewColorChanged(bool isRow, int index, string colorHex)
    {
        _onRowColColor?.Invoke(isRow, index, colorHex);
    }

    /// <summary>
    /// Example: with _rows at 3, a list of 5 is trimmed to 3 and a list of 1 is padded with two
    /// empty strings. When _rows is 0, nothing is trimmed, so stored colors survive a failed load.
    /// </summary>
    private void EnsureColorLists()
    {
        while (_rowColors.Count < _rows)
            _rowColors.Add("");
        if (_rows > 0 && _rowColors.Count > _rows)
            _rowColors.RemoveRange(_rows, _rowColors.Count - _rows);

        while (_colColors.Count < _cols)
            _colColors.Add("");
        if (_cols > 0 && _colColors.Count > _cols)
            _colColors.RemoveRange(_cols, _colColors.Count - _cols);
    }

    /// <summary>
    /// A grid color that cannot be parsed opens the picker at white. The pick is written as
    /// #AARRGGBB; for example, A=255, R=0, G=72, B=216 gives "#FF0048D8". It is pushed to the table
    /// at once.
    /// </summary>
    private void OnGridColor(object sender, RoutedEventArgs e)
    {
        Color initial;
        try { initial = Color.Parse(_gridColor); } catch { initial = Colors.White; }

        ColorPickerDialog.Show(this, initial, color =>
        {
            _gridColor = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
            UpdateColorPreviews();
            _onGridColor?.Invoke(_gridColor);
        });
    }

    /// <summary>
    /// Same flow as OnGridColor. An open preview is also refreshed, because it draws the table
    /// background.
    /// </summary>
    private void OnBackgroundColor(object sender, RoutedEventArgs e)
    {
        Color initial;
        try { initial = Color.Parse(_backgroundColor); } catch { initial = Colors.White; }

        ColorPickerDialog.Show(this, initial, color =>
        {
            _backgroundColor = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
            UpdateColorPreviews();
            _onBackgroundColor?.Invoke(_backgroundColor);

            // An open preview window shows the new background too
            if (_previewWindow != null && _previewWindow.IsVisible)
                RefreshPreviewWindow();
        });
    }

    /// <summary>
    /// Sends the chosen animation to the table at once, without Apply. Empty spinners fall back to
    /// 400 and 30.
    /// </summary>
    private void OnAnimApply(object sender, RoutedEventArgs e)
    {
        if (_onAutoAnimation == null)
            return;

        string mode = CmbAnimTarget.SelectedItem as string ?? "None";
        string type = CmbAnimType.SelectedItem as string ?? "None";
        double duration = (double)(NudAnimDuration.Value ?? 400);
        double delay = (double)(NudAnimDelay.Value ?? 30);

        // "None" as the target or as the type sends the type "None", whatever the other combo
        // says.
        if (mode == "None" || type == "None")
        {
            _onAutoAnimation.Invoke(true, "None", duration, delay);
            return;
        }

        bool isRow = mode == "Column";
        _onAutoAnimation.Invoke(isRow, type, duration, delay);
    }

    // Applies the Auto order rule: rows sorted by their first column
    internal static Dictionary<(int row, int col), string> SortCellsByFirstColumn(int rows, int cols,
        Dictionary<(int row, int col), string> cells)
    {
        var order = Enumerable.Range(1, rows).ToList();
        order.Sort((a, b) =>
        {
            string keyA = cells.TryGetValue((a, 1), out var va) ? va : "";
            string keyB = cells.TryGetValue((b, 1), out var vb) ? vb : "";
            keyA = keyA ?? "";
            keyB = keyB ?? "";

            bool numericA = double.TryParse(keyA, NumberStyles.Any, CultureInfo.InvariantCulture, out double da);
            bool numericB = double.TryParse(keyB, NumberStyles.Any, CultureInfo.InvariantCulture, out double db);

            return numericA && numericB ? da.CompareTo(db) : string.Compare(keyA, keyB, StringComparison.OrdinalIgnoreCase);
        });

        // New row r takes every cell of the row at order[r - 1]. Only cells inside rows by cols
        // are copied, and missing cells stay missing.
        var sorted = new Dictionary<(int row, int col), string>();
        for (int r = 1; r <= rows; r++)
        {
            int originalRow = order[r - 1];
            for (int c = 1; c <= cols; c++)
                if (cells.TryGetValue((originalRow, c), out var value))
                    sorted[(r, c)] = value;
        }

        return sorted;
    }

    // ------------------------------------------------------------------
    // Row/column selection (Text / Background individual transparency)
    // ------------------------------------------------------------------

    private void BuildSelectionCombos()
    {
        // Assigning ItemsSource and SelectedIndex below fires the selection handlers; this guard
        // makes them return.
        _isSyncingSelection = true;

        var rows = new List<string> { "None" };
        for (int r = 1; r <= _tableRows; r++)
            rows.Add($"Row {r}");

        var cols = new List<string> { "None" };
        for (int c = 1; c <= _tableCols; c++)
            cols.Add($"Column {c}");

        CmbSelectRow.ItemsSource = rows;
        CmbSelectCol.ItemsSource = cols;
        CmbSelectRow.SelectedIndex = 0;
        CmbSelectCol.SelectedIndex = 0;

        // Selection needs a committed table with at least one row and one column, and the
        // activation flag.
        bool enabled = _tableRows > 0 && _tableCols > 0 && _licensed;

        CmbSelectRow.IsEnabled = enabled;
        CmbSelectCol.IsEnabled = enabled;
        BtnRowPrev.IsEnabled = enabled;
        BtnRowNext.IsEnabled = enabled;
        BtnColPrev.IsEnabled = enabled;
        BtnColNext.IsEnabled = enabled;
        CbSelText.IsEnabled = _licensed;

        _isSyncingSelection = false;

        // Runs after the guard is cleared, and reflects the reset to None, which keeps the
        // background filter available when licensed.
        UpdateBackgroundFilterEnabled();
    }

    /// <summary>
    /// The background filter of a selected row needs row spacing, that of a selected column needs column spacing;
    /// with nothing selected it stays available.
    /// </summary>
    private void UpdateBackgroundFilterEnabled()
    {
        if (CbSelBackground == null || CmbSelectRow == null || CmbSelectCol == null)
            return;

        double colSpacing = (double)(NudColSpacing.Value ?? 0);
        double rowSpacing = (double)(NudRowSpacing.Value ?? 0);

        // Example: with "Row 2" selected and a row spacing of 0, the background filter is
        // disabled.
        bool bgEnabled = true;
        if (CmbSelectRow.SelectedIndex > 0)
            bgEnabled = rowSpacing > 0;
        else if (CmbSelectCol.SelectedIndex > 0)
            bgEnabled = colSpacing > 0;

        CbSelBackground.IsEnabled = bgEnabled && _licensed;
    }

    private void OnSelectRowChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSyncingSelection || _onSelectRowCol == null)
            return;

        // A row and a column are never selected together. The guard stops the column handler from
        // reacting when this code resets the column combo.
        _isSyncingSelection = true;
        if (CmbSelectRow.SelectedIndex > 0)
            CmbSelectCol.SelectedIndex = 0;
        _isSyncingSelection = false;

        UpdateBackgroundFilterEnabled();
        ApplyRowColSelection();
    }

    private void OnSelectColChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSyncingSelection || _onSelectRowCol == null)
            return;

        _isSyncingSelection = true;
        if (CmbSelectCol.SelectedIndex > 0)
            CmbSelectRow.SelectedIndex = 0;
        _isSyncingSelection = false;

        UpdateBackgroundFilterEnabled();
        ApplyRowColSelection();
    }

    private void ApplyRowColSelection()
    {
        if (_onSelectRowCol == null) return;

        bool showText = CbSelText.IsChecked == true;
        // The background filter counts only when its checkbox is both enabled and checked.
        bool showBg = CbSelBackground.IsEnabled && CbSelBackground.IsChecked == true;

        if (CmbSelectRow.SelectedIndex > 0)
            _onSelectRowCol.Invoke(true, CmbSelectRow.SelectedIndex, showText, showBg);
        else if (CmbSelectCol.SelectedIndex > 0)
            _onSelectRowCol.Invoke(false, CmbSelectCol.SelectedIndex, showText, showBg);
        else
            // None - nothing specific is selected, so the filters apply to every cell
            _onSelectRowCol.Invoke(true, 0, showText, showBg);
    }

    /// <summary>Moves a selection combo by one item - wraps around, skips the "None" entry</summary>
    private void StepCombo(ComboBox combo, int direction)
    {
        // Example with "None" plus 3 rows (count 4): from 0 going back gives 3, from 3 going
        // forward wraps to 1, and from 0 going forward gives 1.
        int count = combo.ItemCount;
        if (count <= 1 || !combo.IsEnabled)
            return;

        int current = combo.SelectedIndex;
        int next = current + direction;

        if (next < 1)
            next = count - 1;
        if (next > count - 1)
            next = 1;

        combo.SelectedIndex = next;
    }

    private void OnRowPrev(object sender, RoutedEventArgs e) => StepCombo(CmbSelectRow, -1);
    private void OnRowNext(object sender, RoutedEventArgs e) => StepCombo(CmbSelectRow, 1);
    private void OnColPrev(object sender, RoutedEventArgs e) => StepCombo(CmbSelectCol, -1);
    private void OnColNext(object sender, RoutedEventArgs e) => StepCombo(CmbSelectCol, 1);

    private void OnSelectionFilterChanged(object sender, RoutedEventArgs e)
    {
        if (_isSyncingSelection || _onSelectRowCol == null)
            return;

        // Text/Background can only ever change something once a row or a column is selected
        if (CmbSelectRow.SelectedIndex > 0 || CmbSelectCol.SelectedIndex > 0)
            ApplyRowColSelection();
    }

    // ------------------------------------------------------------------
    // Source
    // ------------------------------------------------------------------

    private async void OnReloadData(object sender, RoutedEventArgs e)
    {
        // The header checkbox is applied here the same way it is on save
        if (!await DataSourceReader.IsAvailableAsync(_source))
        {
            ShowError("Data source not found: " + _source.Location);
            return;
        }

        try
        {
            var (rows, cols, cells, _) =
                await DataSourceReader.ReadAsync(_source, false);

            if (CbHeaderRow.IsChecked == true)
            {
                (rows, cells) = StripHeaderRow(rows, cells);
            }

            if (rows <= 0 || cols <= 0)
            {
                ShowError("The selected data source contains no data.");
                return;
            }

            TxtError.IsVisible = false;

            if (CbAutoOrder.IsChecked == true)
                cells = SortCellsByFirstColumn(rows, cols, cells);

            bool reloadRows = CbReloadRows.IsChecked == true;
            // Example: with Reload rows unchecked, a committed table of 5 rows and a source of 8
            // rows, _rows stays 5. When no table has been committed yet (0 rows), the source's row
            // count is used.
            _rows = reloadRows || _tableRows <= 0 ? rows : _tableRows;
            _cols = cols;
            _cells = cells;
            // A failed load cleared the width inputs, and the source may have other columns now.
            if (_widthInputs.Count != _cols) BuildWidthInputs(null);

            TxtInfo.Text = $"Rows: {_rows}   Columns: {_cols}";

            // Cell contents are passed on even when rows are not reloaded,
            // so the table always gets its latest values
            _onReloadData?.Invoke(_source, rows, reloadRows, cells);

            // The selection combos are rebuilt only when the committed row count actually changes.
            if (reloadRows && rows != _tableRows)
            {
                _tableRows = rows;
                BuildSelectionCombos();
            }

            EnsureColorLists();

            if (_previewWindow != null && _previewWindow.IsVisible)
                RefreshPreviewWindow();

            // Only the cells, source and rows went to the table; other pending settings stay for OK/Apply.
            UpdateApplyState();
        }
        catch (Exception ex)
        {
            ShowError("Failed to read the data source: " + ex.Message);
        }
    }

    /// <summary>Drops the first row of a loaded grid - used by "Use first row as column names"</summary>
    internal static (int Rows, Dictionary<(int, int), string> Cells) StripHeaderRow(
        int rows, Dictionary<(int row, int col), string> cells)
    {
        var stripped = new Dictionary<(int row, int col), string>();
        foreach (var kvp in cells)
        {
            if (kvp.Key.row > 1)
                stripped[(kvp.Key.row - 1, kvp.Key.col)] = kvp.Value;
        }

        return (Math.Max(0, rows - 1), stripped);
    }

    /// <summary>
    /// Reloads the source with the new header setting, keeping the current column widths.
    /// </summary>
    private async void OnHeaderRowChanged(object sender, RoutedEventArgs e)
    {
        // Before Initialize, _onOk is null and nothing happens.
        if (_isInitializing || _onOk == null)
            return;

        UpdateApplyState();

        // The widths are taken before the await, so they are the ones shown when the checkbox
        // changed.
        var currentWidths = _widthInputs.Select(n => (double)(n.Value ?? 0)).ToList();

        if (!await DataSourceReader.IsAvailableAsync(_source))
            return;

        // An empty list becomes null, which gives equal default widths.
        await LoadSourceAsync(currentWidths.Count > 0 ? currentWidths : null, commitAsApplied: false);
    }

    /// <param name="commitAsApplied">Record the result as the committed state too (used on open)</param>
    private async Task<string> LoadSourceAsync(List<double> presetWidths = null, bool commitAsApplied = false)
    {
        try
        {
            var (rows, cols, cells, _) =
                await DataSourceReader.ReadAsync(_source, false);

            if (CbHeaderRow.IsChecked == true)
            {
                (rows, cells) = StripHeaderRow(rows, cells);
            }

            if (rows <= 0 || cols <= 0)
            {
                string error = "The selected data source contains no data.";
                ShowError(error);
                return error;
            }

            _rows = rows;
            _cols = cols;
            _cells = cells;

            TxtInfo.Text = $"Rows: {_rows}   Columns: {_cols}";
            TxtError.IsVisible = false;

            BuildWidthInputs(presetWidths);

            EnsureColorLists();

            if (_previewWindow != null && _previewWindow.IsVisible)
                RefreshPreviewWindow();

            if (commitAsApplied)
                CommitFingerprint();
            else
                UpdateApplyState();

            return null;
        }
        catch (Exception ex)
        {
            string error = "Failed to read the data source: " + ex.Message;
            ShowError(error);
            return error;
        }
    }

    /// <summary>
    /// Clearing _rows and _cols makes Preview and Apply refuse until a load succeeds.
    /// </summary>
    private void ShowError(string message)
    {
        _rows = 0;
        _cols = 0;
        _cells = new Dictionary<(int, int), string>();

        TxtInfo.Text = "No data loaded.";
        TxtError.Text = message;
        TxtError.IsVisible = true;

        ColumnsPanel.Children.Clear();
        _widthInputs.Clear();
    }

    // ------------------------------------------------------------------
    // Column widths - default is equal widths, adding up to 100% total
    // ------------------------------------------------------------------

    /// <param name="savedWidths">Saved widths to restore, or null to rebuild to the default equal width</param>
    private void BuildWidthInputs(List<double> savedWidths)
    {
        // Guards the redistribution handler while the inputs are rebuilt.
        _isAdjustingWidths = true;

        ColumnsPanel.Children.Clear();
        _widthInputs.Clear();

        bool usePreset = savedWidths != null && savedWidths.Count == _cols;
        // The preset is used only when its count equals _cols exactly. Otherwise each column gets
        // 100/_cols rounded to 0.1; for example, 3 columns get 33.3 each, 99.9 in total.
        double defaultWidth = Math.Round(100.0 / _cols, 1);

        for (int c = 0; c < _cols; c++)
        {
            // A 110-pixel label column, with the spinner taking the rest of the row.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*") };

            var label = new TextBlock { Text = $"Column {c + 1}" };
            var nud = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 100,
                Increment = 1,
                FormatString = "0.#",
                Value = (decimal)(usePreset ? savedWidths[c] : defaultWidth),
            };
            nud.ValueChanged += OnWidthValueChanged;
            nud.AddHandler(PointerWheelChangedEvent, OnStepNumericPointerWheel, RoutingStrategies.Tunnel, true);

            Grid.SetColumn(nud, 1);
            row.Children.Add(label);
            row.Children.Add(nud);
            ColumnsPanel.Children.Add(row);

            _widthInputs.Add(nud);
        }

        _isAdjustingWidths = false;
    }

    /// <summary>Changing one column redistributes the remaining width among the others, so 100% stays total</summary>
    private void OnWidthValueChanged(object sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_isAdjustingWidths || sender is not NumericUpDown changed)
            return;

        int index = _widthInputs.IndexOf(changed);
        if (index < 0)
            return;

        int count = _widthInputs.Count;

        _isAdjustingWidths = true;
        try
        {
            // A single column is always forced back to 100.
            if (count == 1)
            {
                changed.Value = 100;
                return;
            }

            double newValue = (double)(changed.Value ?? 0);

            // Leave at least 1% for every other column
            double maxAllowed = 100 - (count - 1);
            if (newValue > maxAllowed)
            {
                newValue = maxAllowed;
                changed.Value = (decimal)newValue;
            }
            if (newValue < 1)
            {
                newValue = 1;
                changed.Value = 1;
            }

            // The other columns share the remainder in proportion to their current values.
            // Example: 40, 30, 30 with the first set to 60 gives a remainder of 40, split 30*40/60
            // = 20 each, so 60, 20, 20. Rounding to 0.1 and the 1% floor can leave the sum
            // slightly off 100.
            double remainder = 100 - newValue;
            double othersTotal = 0;

            for (int i = 0; i < count; i++)
                if (i != index)
                    othersTotal += (double)(_widthInputs[i].Value ?? 0);

            for (int i = 0; i < count; i++)
            {
                if (i == index)
                    continue;

                double current = (double)(_widthInputs[i].Value ?? 0);
                // When the other columns add up to 0, the remainder is split evenly.
                double adjusted = othersTotal > 0
                    ? remainder * (current / othersTotal)
                    : remainder / (count - 1);

                _widthInputs[i].Value = (decimal)Math.Max(1, Math.Round(adjusted, 1));
            }
        }
        finally
        {
            _isAdjustingWidths = false;
        }

        // Sent after the guard is released, with every column's new width.
        if (!_isInitializing)
        {
            UpdateApplyState();
            _onWidthsLive?.Invoke(_widthInputs.Select(x => (double)(x.Value ?? 0)).ToList());
        }
    }

    /// <summary>
    /// The dialog calls TryLoadSourceAsync to try a candidate. A null result means the dialog
    /// closed without a choice.
    /// </summary>
    private async void OnBrowse(object sender, RoutedEventArgs e)
    {
        var chosen = await DataSourceWindow.ShowAsync(this, _source, TryLoadSourceAsync, true, true);

        if (chosen == null)
            return;

        // TryLoadSourceAsync already committed a successful choice to _source; a failed one left it untouched
        UpdateSourceDisplay();

        // Reset the refresh fields to the newly selected source's defaults
        _isInitializing = true;
        ApplyRefreshLimits();
        NudSeconds.Value = (decimal)_source.EffectiveRefreshSeconds;
        _isInitializing = false;
    }

    // Loads the given source as a candidate - committed to _source only when reading and showing it both succeed.
    // Nothing is passed to the table: switching source only takes effect at OK/Apply.
    private async Task<string> TryLoadSourceAsync(DataSourceConfig config)
    {
        // The candidate takes the checkbox's header setting so it is read the same way as the
        // current source. On failure the previous source object is put back.
        var previous = _source;

        config.FirstRowIsHeader = CbHeaderRow.IsChecked == true;
        _source = config;

        string error = await LoadSourceAsync();
        if (error != null)
            _source = previous;

        return error;
    }

    /// <summary>
    /// Unlike OnReloadData, this only reloads into the window and sends nothing to the table.
    /// </summary>
    private async void OnReload(object sender, RoutedEventArgs e)
    {
        // Re-reads the source as if it was selected again
        if (!await DataSourceReader.IsAvailableAsync(_source))
        {
            ShowError("Data source not found: " + _source.Location);
            return;
        }

        await LoadSourceAsync();
    }

    /// <summary>
    /// Returns false only when no data is loaded. Otherwise it commits the settings, or simply
    /// returns true when nothing has changed.
    /// </summary>
    private bool ApplySettings()
    {
        if (_rows <= 0 || _cols <= 0)
        {
            ShowError("Load a valid data source first.");
            return false;
        }

        var widths = _widthInputs.Select(n => (double)(n.Value ?? 0)).ToList();
        double colSpacing = (double)(NudColSpacing.Value ?? 0);
        double rowSpacing = (double)(NudRowSpacing.Value ?? 0);
        int fontSize = (int)(NudFontSize.Value ?? 24);
        bool autoOrder = CbAutoOrder.IsChecked == true;
        bool headerRow = CbHeaderRow.IsChecked == true;
        bool reloadRows = CbReloadRows.IsChecked == true;

        // The header flag is written into the source before the fingerprint comparison and before
        // _onOk.
        _source.FirstRowIsHeader = headerRow;

        // Nothing has changed since the last committed state: only refresh the selection combos and the Apply state
        if (SettingsFingerprint() == _committedFingerprint)
        {
            BuildSelectionCombos();
            UpdateApplyState();
            return true;
        }

        // The sorted copy is only saved; _cells itself stays in source order.
        var cellsToSave = autoOrder ? SortCellsByFirstColumn(_rows, _cols, _cells) : _cells;

        _onOk?.Invoke(_source, _rows, _cols, widths, colSpacing, rowSpacing,
            fontSize, autoOrder, headerRow, reloadRows, cellsToSave);

        _committedColSpacing = colSpacing;
        _committedRowSpacing = rowSpacing;
        _committedFontSize = fontSize;
        _committedWidths = new List<double>(widths);

        // The committed size now follows the loaded data, so the selection combos list the new
        // rows and columns.
        _tableRows = _rows;
        _tableCols = _cols;

        EnsureColorLists();
        BuildSelectionCombos();
        CommitFingerprint();
        return true;
    }

    /// <summary>
    /// Joins the settings that Apply commits with "|" in invariant culture, so the decimal
    /// separator does not vary; spacings keep up to three decimals (for example 2.5 becomes "2.5").
    /// Colors, refresh settings and selection are left out because they are pushed live.
    /// </summary>
    private string SettingsFingerprint()
    {
        var inv = CultureInfo.InvariantCulture;
        return string.Join("|",
            _source.Kind,
            _source.Location,
            _rows.ToString(inv),
            _cols.ToString(inv),
            ((double)(NudColSpacing.Value ?? 0)).ToString("0.###", inv),
            ((double)(NudRowSpacing.Value ?? 0)).ToString("0.###", inv),
            ((int)(NudFontSize.Value ?? 24)).ToString(inv),
            CbAutoOrder.IsChecked == true ? "1" : "0",
            CbHeaderRow.IsChecked == true ? "1" : "0",
            CbReloadRows.IsChecked == true ? "1" : "0",
            WidthsFingerprint());
    }

    // Last in the fingerprint, so the widths' own Apply can commit them alone.
    private string WidthsFingerprint() => string.Join(",",
        _widthInputs.Select(n => ((double)(n.Value ?? 0)).ToString("0.###", CultureInfo.InvariantCulture)));

    private void CommitFingerprint()
    {
        _committedFingerprint = SettingsFingerprint();
        UpdateApplyState();
    }

    /// <summary>
    /// Apply is enabled exactly when the current fingerprint differs from the committed one.
    /// </summary>
    private void UpdateApplyState()
    {
        if (BtnApply == null)
            return;

        BtnApply.IsEnabled = SettingsFingerprint() != _committedFingerprint;
    }

    /// <summary>Applies only the column widths - nothing else in the window is touched</summary>
    private void OnWidthsApply(object sender, RoutedEventArgs e)
    {
        if (_widthInputs.Count == 0)
            return;

        var widths = _widthInputs.Select(n => (double)(n.Value ?? 0)).ToList();

        _onWidthsApply?.Invoke(widths);

        // Closing the window without OK now restores these widths, not older ones. A source or
        // other setting still pending stays pending for OK/Apply.
        _committedWidths = new List<double>(widths);
        // Replaces everything after the last "|" with the current widths. Example: "...|0|50,50"
        // becomes "...|0|60,40". With an empty committed fingerprint, LastIndexOf gives -1, so the
        // result is the widths alone.
        _committedFingerprint = _committedFingerprint[..(_committedFingerprint.LastIndexOf('|') + 1)] + WidthsFingerprint();
        UpdateApplyState();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (!ApplySettings())
            return;

        // The final call, with true, goes out only when a refresh setting was changed while the
        // window was open.
        if (_refreshDirty)
        {
            _onRefreshSettings?.Invoke(_source, true);
            _refreshDirty = false;
        }

        // The settings are committed, so the closing rollback must be skipped.
        _skipRestoreOnClose = true;
        Close();
    }

    private void OnApply(object sender, RoutedEventArgs e) => ApplySettings();
    /// <summary>
    /// Closes without committing; the closing handler then restores the committed live values.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnWindowClosing(object sender, WindowClosingEventArgs e)
    {
        // Live previews (spacing, font size, column widths) are applied immediately, without Apply - so
        // closing the window by any other means has to roll the table back to the last committed state
        if (!_skipRestoreOnClose)
        {
            _onSpacingLive?.Invoke(_committedColSpacing, _committedRowSpacing);
            _onFontSizeLive?.Invoke(_committedFontSize);
            // An empty committed width list skips the width rollback.
            if (_committedWidths.Count > 0)
                _onWidthsLive?.Invoke(_committedWidths);
        }

        // The preview window is closed along with this one.
        _previewWindow?.Close();
    }
}
