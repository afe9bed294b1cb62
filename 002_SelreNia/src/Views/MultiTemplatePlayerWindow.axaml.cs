using SelreNia.Controls;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SelreNia.Models;
using SelreNia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace SelreNia.Views;

/// <summary>
/// Window for simultaneous template playback (with built-in per-template "Play" toggle)
/// plus shared Preview mode and global animation buttons.
/// </summary>
public partial class MultiTemplatePlayerWindow : Window
{
    private readonly MainWindow _owner;
    private readonly CompositionMixer _mixer = new();
    private readonly List<RowUi> _rows = new();
    private int _nextLayerId = 1;
    private bool _suppressAutoSave;

    // Periodic data refresh during a running animation.
    // Replaces the @{...} substitution that ScenePlaybackService runs during Take,
    // so the multi-player behaves like the single-template player.
    private DispatcherTimer? _dataRefreshTimer;
    private bool _dataRefreshBusy;

    // Preview-card of the active row: single instance, moved between cards.
    private RowUi? _previewRow;

    // View mode (list / grid) — persisted in AppSettings.
    private bool _gridView;
    private bool _gridCompact;

    // Player-preview animation state (synced with MainWindow).
    private bool _previewAnimatedIn;
    private bool _previewAnimatedOut;
    private DispatcherTimer? _previewAnimTimer;
    private List<VisualElement>? _playerPreviewLastSrc;

    // Drag state for row-card reorder.
    private RowUi? _dragRow;
    private bool _dragActive;
    private Point _dragStart;

    public MultiTemplatePlayerWindow(MainWindow a)
    {
        InitializeComponent();
        _owner = a;

        ClockElement.RunStateChanged += OnAnyClockRunStateChanged;
        // ClockElement.RunStateChanged is subscribed through the type rather than an instance, so
        // it is detached on close to stop the event from keeping this window alive.
        Closed += (_, _) => ClockElement.RunStateChanged -= OnAnyClockRunStateChanged;

        // Start the auto-refresh timer for dynamic @{...} variables.
        _dataRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
        _dataRefreshTimer.Tick += OnRowDataAutoRefreshTick;
        _dataRefreshTimer.Start();
        // Without this the one-second refresh timer would keep ticking after the window closes.
        Closed += (_, _) => _dataRefreshTimer?.Stop();

        // ── Sync player preview with MainWindow ─────────────────────────────
        var initSettings = AppSettings.Load();
        // These are set before the PropertyChanged handler is attached, so restoring the saved
        // state does not write the settings back.
        TogglePlayerPreview.IsChecked = initSettings.MultiPlayerPreviewVisible;
        PlayerPreviewBox.IsVisible   = initSettings.MultiPlayerPreviewVisible;

        TogglePlayerPreview.PropertyChanged += (_, ev) =>
        {
            // PropertyChanged fires for every property of the toggle, so anything other than
            // IsChecked is ignored.
            if (ev.Property != CustomToggle.IsCheckedProperty) return;
            PlayerPreviewBox.IsVisible = TogglePlayerPreview.IsChecked;
            // Settings are loaded fresh before saving so that values other windows saved in the
            // meantime are not overwritten.
            var s = AppSettings.Load();
            s.MultiPlayerPreviewVisible = TogglePlayerPreview.IsChecked;
            s.Save();
        };

        // ── Grid mode toggle + fill column count ──────────────────────────
        var modeSettings = AppSettings.Load();
        ToggleViewMode.IsChecked    = modeSettings.MultiPlayerGridView;
        ToggleCompactCards.IsChecked = modeSettings.MultiPlayerGridCompact;
        // The grid handlers are attached only after this, so the initial layout is applied once
        // and the settings are not saved again.
        SetGridView(modeSettings.MultiPlayerGridView, modeSettings.MultiPlayerGridCompact);
        ToggleViewMode.PropertyChanged += OnToggleViewMode;
        ToggleCompactCards.PropertyChanged += OnToggleCompactCards;

        // Bubble routing lets drops on child controls, not just on the window surface, reach these
        // handlers.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    // When the Multi-template Player window opens, restore the last session's
    // list (AutoSession); when the user later switches tabs and comes back,
    // _rows still holds the last used set. The user can also re-load a
    // saved list manually via the button.
    public void LoadAutoSession()
    {
        var file = TemplateListFile.Load(TemplateListFile.AutoSessionPath);
        if (file.Entries.Count == 0)
        {
            // Empty list: tell MainWindow to clear the scoreboard (two-way binding).
            _owner.NotifyScoreboardTemplatesChanged();
            return;
        }

        // Load the template rows (creates UI rows so the list is visible),
        // then ask the user how to handle any missing files rather than
        // silently dropping items from the scoreboard run on startup.
        ApplyList(file);
        if (MissingEntries(file).Count > 0)
            Opened += async (_, _) => await ResolveMissingOnStartupAsync(file);
    }

    /// <summary>
    /// Ask the user (search next to the list / choose a folder / continue without them)
    /// and, when templates are found, restore their rows from the new location.
    /// </summary>
    private async Task ResolveMissingOnStartupAsync(TemplateListFile file)
    {
        await ResolveAutoSessionMissingAsync(file);

        // A row whose file went away meanwhile is dropped too; MainWindow is told
        // only on real change.
        var removedRows = _rows.Where(r => string.IsNullOrEmpty(r.Instance.FilePath) || !File.Exists(r.Instance.FilePath)).ToList();
        bool removedFiles = removedRows.Count > 0;
        foreach (var r in removedRows) RemoveRow(r);
        if (removedFiles) _owner.NotifyScoreboardTemplatesChanged();
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.DataTransfer != null && e.DataTransfer.Contains(Avalonia.Input.DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (e.DataTransfer == null || !e.DataTransfer.Contains(Avalonia.Input.DataFormat.File)) return;
        var files = e.DataTransfer.TryGetFiles();
        if (files == null) return;

        // A dropped .vutemplatelist reloads the whole list, replacing the
        // current rows; it takes precedence over any loose .selreniatemplate
        // files in the same drop (deferred, because ApplyList rebuilds the CardList).
        foreach (var item in files)
        {
            // The extension match ignores case, and only the first list file in a drop is used.
            if (!string.Equals(Path.GetExtension(item.Name), ".vutemplatelist", StringComparison.OrdinalIgnoreCase)) continue;
            string listPath = item.Path.LocalPath;
            // Posted to run later because ApplyList rebuilds the card list while the drop event is
            // still being handled.
            Dispatcher.UIThread.Post(() => _ = LoadListAsync(listPath));
            return;
        }

        foreach (var item in files)
        {
            string? ext = Path.GetExtension(item.Name)?.ToLowerInvariant();
            if (ext != ".selreniatemplate") continue;
            // The limit is checked for each file; files added before the limit was reached stay
            // loaded.
            if (!CanLoadMoreTemplates()) { ShowActivationLimit(); break; }
            AddTemplateFromPath(item.Path.LocalPath);
        }
        AutoSave();
    }

    private async void OnAddTemplate(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add template",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("VU Titler template") { Patterns = new[] { "*.selreniatemplate" } }
            }
        });
        // A cancelled picker yields no files, so only AutoSave runs.
        foreach (var f in files)
        {
            if (!CanLoadMoreTemplates()) { ShowActivationLimit(); break; }
            AddTemplateFromPath(f.Path.LocalPath);
        }
        AutoSave();
    }

    /// <summary>
    /// Activated copies have no limit; otherwise at most two rows can exist.
    /// </summary>
    private bool CanLoadMoreTemplates() => NorneTra.IsActivated || _rows.Count < 2;

    private void ShowActivationLimit() => ShowError(
        "Without activation you can load up to 2 templates. " +
        "Activate VU Titler to load more.", "Activation required");

    /// <summary>Load a template file and add it as a new row. Returns the added row (or null on error).</summary>
    private RowUi? AddTemplateFromPath(string path)
    {
        string full = Path.GetFullPath(path);
        // A path already in the list returns its existing row instead of adding a duplicate; paths
        // are compared in full form, ignoring case.
        var existing = _rows.FirstOrDefault(r => !string.IsNullOrEmpty(r.Instance.FilePath)
                                                 && string.Equals(Path.GetFullPath(r.Instance.FilePath), full, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing;
        // Returns null without a message; callers show the activation notice themselves.
        if (!CanLoadMoreTemplates()) return null;
        try
        {
            // The layer id is taken before loading, so a failed load leaves a gap; ids are never
            // reused.
            var inst = new TemplateInstance { LayerId = _nextLayerId++ };
            inst.LoadTemplate(path);
            // If LoadTemplate throws, the instance never reaches the mixer or the row list.
            _mixer.AddInstance(inst);

            var row = AddRowUi(inst);
            EmptyHint.IsVisible = false;

            // While _suppressAutoSave is set, MainWindow is not notified for each added row.
            if (!_suppressAutoSave) _owner.NotifyScoreboardTemplatesChanged();
            return row;
        }
        catch (Exception ex)
        {
            ShowError("Template load error: " + ex.Message, "Error");
            return null;
        }
    }

    /// <summary>Create the row for a loaded template and build its visual.</summary>
    private RowUi AddRowUi(TemplateInstance inst)
    {
        var row = new RowUi { Instance = inst };
        // The row is added to _rows before its visual is built.
        _rows.Add(row);
        BuildRowVisual(row);
        UpdateRowIndicator(row);
        UpdatePlayButton(row);
        return row;
    }

    // Builds either a grid card or a list row, depending on the current view mode.
    private void BuildRowVisual(RowUi row)
    {
        if (_gridView)
        {
            BuildCardUi(row, _gridCompact);
            return;
        }
        BuildListRowUi(row);
    }

#pragma warning restore CS4014
}
