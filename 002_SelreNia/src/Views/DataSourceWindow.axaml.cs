/*
 * Runs a modal dialog that edits a data source's kind, location, header flag and auto-refresh
 * settings. ShowAsync sets the loader and folder permission before Initialize, which fills the
 * controls from a clone of the given config or from a default config. Kind and location changes
 * recompute the refresh interval limits and the enabled state of the refresh controls. OK checks
 * the location, builds a new config and, if a loader was given, waits for it, staying open to show
 * any error. Only a successful OK stores the config that ShowAsync returns; Cancel or closing the
 * window returns null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using SelreNia.Models;

namespace SelreNia.Views
{
    public partial class DataSourceWindow : Window
    {
        // "Folder" stays last so it can be left out of the list.
        private static readonly string[] KindOrder = { "Xlsx", "Csv", "GoogleSheet", "Folder" };
        /// <summary>
        /// Parallel to KindOrder by index, so a combo box index selects both the label shown and
        /// the kind string stored.
        /// </summary>
        private static readonly string[] KindLabels = { "Excel file (.xlsx)", "CSV file", "Google Sheet (shared link)", "Folder (latest file)" };

        // Folder is offered only when the caller allows it or the current entry
        // already uses it.
        private bool _allowFolder;
        /// <summary>
        /// Gives 4 when Folder is allowed and 3 otherwise, which cuts Folder from both the label
        /// list and the valid index range.
        /// </summary>
        private int VisibleKindCount => _allowFolder ? KindOrder.Length : KindOrder.Length - 1;

        /// <summary>
        /// Stays null unless OK completes, so any other way of closing yields null from ShowAsync.
        /// </summary>
        private DataSourceConfig? _result;
        /// <summary>
        /// Has no checkbox of its own; the Pause/Resume button toggles it and OK copies it into the
        /// result.
        /// </summary>
        private bool _refreshPaused;

        // Set while the loader is running, so neither OK nor Cancel acts during it.
        private Func<DataSourceConfig, Task<string?>>? _loader;
        /// <summary>
        /// True only while OK awaits the loader.
        /// </summary>
        private bool _loading;

        public DataSourceWindow()
        {
            InitializeComponent();

            // The mouse wheel raises or lowers the value by one step while the
            // pointer is over the refresh field. Ctrl (5) and Shift (10) make
            // longer jumps.
            NudSeconds.AddHandler(PointerWheelChangedEvent, OnSecondsPointerWheel,
                RoutingStrategies.Tunnel, handledEventsToo: true);
        }

        /// <summary>
        /// Example: value 2, minimum 0.5, Shift held and wheel turned down gives 2 - 10 = -8, which
        /// is clamped up to 0.5.
        /// </summary>
        private void OnSecondsPointerWheel(object? sender, PointerWheelEventArgs e)
        {
            // The field is disabled when auto-refresh is off or paused, and the wheel then changes
            // nothing.
            if (sender is not NumericUpDown nud || !nud.IsEffectivelyEnabled) return;

            var step = nud.Increment;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) step = 5m;
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) step = 10m;

            // An empty field counts as 0, and a positive vertical delta raises the value.
            var value = (nud.Value ?? 0m) + (e.Delta.Y > 0 ? step : -step);
            if (value < nud.Minimum) value = nud.Minimum;
            if (value > nud.Maximum) value = nud.Maximum;
            nud.Value = value;
            e.Handled = true;
        }

        /// <summary>
        /// Fields are set before Initialize because Initialize reads _allowFolder through
        /// VisibleKindCount. In compact mode the header and refresh controls are only hidden, so
        /// their values from the current config still end up in the result.
        /// </summary>
        public static async Task<DataSourceConfig?> ShowAsync(Window owner, DataSourceConfig? current,
            Func<DataSourceConfig, Task<string?>>? loader = null, bool compact = false, bool allowFolder = false)
        {
            var window = new DataSourceWindow();
            window._loader = loader;
            window._allowFolder = allowFolder;
            window.Initialize(current);
            if (compact)
            {
                window.CbFirstRowHeader.IsVisible = false;
                window.RefreshBlock.IsVisible = false;
            }
            await window.ShowDialog(owner);
            return window._result;
        }

        private void Initialize(DataSourceConfig? current)
        {
            // A null current config is replaced by a new default config.
            current = current?.Clone() ?? new DataSourceConfig();

            // A source already configured as a folder keeps that option even where the
            // caller normally hides it.
            if (current.Kind == "Folder") _allowFolder = true;

            CmbKind.ItemsSource = new List<string>(KindLabels[..VisibleKindCount]);
            var kindIndex = Array.IndexOf(KindOrder, current.Kind);
            // An unknown kind string falls back to index 0, the Excel kind.
            CmbKind.SelectedIndex = kindIndex >= 0 && kindIndex < VisibleKindCount ? kindIndex : 0;
            TxtLocation.Text = current.Location;
            CbFirstRowHeader.IsChecked = current.FirstRowIsHeader;
            CbAutoRefresh.IsChecked = current.AutoRefresh;
            CbOnlyOnChange.IsChecked = current.RefreshOnlyOnChange;
            _refreshPaused = current.RefreshPaused;
            // This call sets the interval's minimum and maximum before the stored seconds are
            // assigned.
            UpdateKindDependentControls();
            NudSeconds.Value = (decimal)current.EffectiveRefreshSeconds;
        }

        // The lower bound of the interval depends on which file is watched, so it is
        // recomputed whenever the kind or the location changes.
        private void OnLocationChanged(object? sender, TextChangedEventArgs e) => ApplyRefreshLimits();

        private void OnPauseRefresh(object? sender, RoutedEventArgs e)
        {
            _refreshPaused = !_refreshPaused;
            UpdateAutoRefreshControls();
        }

        /// <summary>
        /// Clamping turns an index of -1 (no selection) into the first kind.
        /// </summary>
        private string SelectedKind => KindOrder[Math.Clamp(CmbKind.SelectedIndex, 0, VisibleKindCount - 1)];

        private void OnKindChanged(object? sender, SelectionChangedEventArgs e) => UpdateKindDependentControls();

        private void UpdateKindDependentControls()
        {
            // Returns early while InitializeComponent has not yet set the controls.
            if (TxtLocationLabel == null) return; // Raised while InitializeComponent is still running
            var kind = SelectedKind;
            var isGoogle = kind == "GoogleSheet";
            var isFolder = kind == "Folder";
            TxtLocationLabel.Text = isGoogle ? "Link" : isFolder ? "Folder" : "File";
            BtnBrowse.IsVisible = !isGoogle;
            ToolTip.SetTip(BtnBrowse, isFolder ? "Select folder..." : "Open file...");
            TxtHint.Text = isGoogle
                ? "Paste the sharing link of the Google Sheet. The sheet must be shared with \"Anyone with the link\" or published to the web."
                : isFolder
                    ? "The module always reads the most recently created .xlsx, .csv or .txt file of this folder, and switches over on its own when a newer file arrives."
                    : "The first row holds the column names; the data starts in the second row. A OneDrive or SharePoint file can be used through its synced local folder.";
            // The minimum interval depends on the kind, so the limits are recomputed here as well
            // as on location edits.
            ApplyRefreshLimits();
            UpdateAutoRefreshControls();
        }

        private void ApplyRefreshLimits()
        {
            if (NudSeconds == null || TxtRange == null) return; // Raised while InitializeComponent is still running
            // Example: a minimum of 0.5 gives steps of 0.1 and the range text "(0.5 - 60)"; a
            // minimum of 2 gives steps of 0.5 and "(2 - 60)".
            var min = DataSourceConfig.MinRefreshSeconds(SelectedKind, (TxtLocation.Text ?? "").Trim());
            NudSeconds.Minimum = (decimal)min;
            NudSeconds.Maximum = 60m;
            NudSeconds.Increment = min < 1 ? 0.1m : 0.5m;
            // An existing value is pulled back into the new range, so switching to a kind with a
            // higher minimum raises it.
            if (NudSeconds.Value.HasValue)
                NudSeconds.Value = Math.Clamp(NudSeconds.Value.Value, NudSeconds.Minimum, NudSeconds.Maximum);
            TxtRange.Text = $"({min:0.#} - {60d:0})";
        }

        private void OnAutoRefreshChanged(object? sender, RoutedEventArgs e) => UpdateAutoRefreshControls();

        private void UpdateAutoRefreshControls()
        {
            if (NudSeconds == null) return; // Raised while InitializeComponent is still running
            var on = CbAutoRefresh.IsChecked == true;
            // The pause button stays usable whenever auto-refresh is on, so a paused interval can
            // be resumed; the seconds field is editable only when on and not paused.
            NudSeconds.IsEnabled = on && !_refreshPaused;
            BtnPauseRefresh.IsEnabled = on;
            BtnPauseRefresh.Content = _refreshPaused ? "Resume" : "Pause";
        }

        /// <summary>
        /// Exceptions from the picker are swallowed here; the location can still be typed.
        /// </summary>
        private async void OnBrowse(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedKind == "Folder")
                {
                    var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                    {
                        Title = "Select the folder to watch",
                        AllowMultiple = false
                    });
                    if (folders.Count > 0) TxtLocation.Text = folders[0].Path.LocalPath;
                    return;
                }

                var isCsv = SelectedKind == "Csv";
                // The kind's own filter comes first, followed by a filter for all files.
                var filter = isCsv
                    ? new FilePickerFileType("CSV Files") { Patterns = new[] { "*.csv", "*.txt" } }
                    : new FilePickerFileType("Excel Files") { Patterns = new[] { "*.xlsx" } };
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = isCsv ? "Select CSV File" : "Select Excel File",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        filter,
                        new FilePickerFileType("All Files") { Patterns = new[] { "*" } }
                    }
                });
                if (files.Count > 0) TxtLocation.Text = files[0].Path.LocalPath;
            }
            catch { /* Browse dialog could not be opened, the path can also be typed in */ }
        }

        private async void OnOk(object? sender, RoutedEventArgs e)
        {
            if (_loading) return;

            // Surrounding quotes are removed, so a pasted "C:\data.xlsx" with quotes becomes
            // C:\data.xlsx.
            var location = (TxtLocation.Text ?? "").Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(location))
            {
                ShowError(SelectedKind == "Folder" ? "Select a folder first." : "Select a file or paste a link first.");
                return;
            }
            var kind = SelectedKind;
            if (kind == "Folder")
            {
                // A folder source must exist at the time OK is pressed.
                if (!System.IO.Directory.Exists(location))
                {
                    ShowError("Folder not found: " + location);
                    return;
                }
            }
            else if (kind != "GoogleSheet" &&
                     !location.StartsWith("http://") && !location.StartsWith("https://") &&
                     !System.IO.File.Exists(location))
            {
                ShowError("File not found: " + location);
                return;
            }

            var config = new DataSourceConfig
            {
                Kind = kind,
                Location = location,
                FirstRowIsHeader = CbFirstRowHeader.IsChecked == true,
                AutoRefresh = CbAutoRefresh.IsChecked == true,
                RefreshSeconds = (double)(NudSeconds.Value ?? 2m),
                RefreshOnlyOnChange = CbOnlyOnChange.IsChecked == true,
                RefreshPaused = _refreshPaused
            };

            // "OK" also tries the source through the loader before the window closes.
            if (_loader != null)
            {
                ClearError();
                // While this is true, OK and Cancel both return at once, and the OK button is
                // disabled.
                _loading = true;
                BtnOk.IsEnabled = false;
                string? error;
                // A thrown exception is shown like a returned error message; the finally block
                // re-enables OK in both cases.
                try { error = await _loader(config); }
                catch (Exception ex) { error = ex.Message; }
                finally { _loading = false; BtnOk.IsEnabled = true; }
                // A non-null error keeps the dialog open with _result unset, so the user can
                // correct the input and press OK again.
                if (error != null)
                {
                    ShowError(error);
                    return;
                }
            }

            _result = config;
            Close();
        }

        private void ShowError(string text)
        {
            TxtError.Text = text;
            TxtError.IsVisible = true;
        }

        private void ClearError()
        {
            TxtError.Text = "";
            TxtError.IsVisible = false;
        }

        private void OnCancel(object? sender, RoutedEventArgs e)
        {
            if (_loading) return;
            // Clears any result, so ShowAsync returns null.
            _result = null;
            Close();
        }
    }
}
