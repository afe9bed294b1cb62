/*
 * Builds the window's template rows from a saved list file, runs a dialog loop that lets the user
 * relocate template files that cannot be found, and wires per-row data-source loading, Ctrl+click
 * refresh and restore of a saved source and row. Each row's controls and timing state live in a
 * RowUi. Changes that succeed are followed by AutoSave, and failures while resolving or restoring
 * are caught so loading still completes.
 */
using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class MultiTemplatePlayerWindow : Window
{
    /// <summary>
    /// Per-row state: the template instance, its controls, and the animation, pending-render and
    /// clock flags.
    /// </summary>
    private class RowUi
    {
        public TemplateInstance Instance = null!;
        public Border Container = null!;
        public TextBlock NameText = null!;
        public Button PlayButton = null!;
        public Button ClockButton = null!;
        public Button ClockSettingsButton = null!;
        public Button PrevButton = null!;     // excel row -1
        public Button NextButton = null!;     // excel row +1
        public TextBlock RowIndicator = null!;
        public TextBlock ExcelName = null!;
        public Button ExcelClearButton = null!;
        public bool Animating;
        public DispatcherTimer AnimTimer = null!;
        public DispatcherTimer PendingRenderTimer = null!;
        public bool PendingRender, PendingRenderImageCache, PendingRenderFull;
        public string ClockState = "Stopped";
        public DateTime AnimEndUtc = DateTime.MinValue;
    }

    /// <summary>
    /// An empty list applies nothing and only notifies the owner; otherwise rows are built first,
    /// then missing templates are resolved, and the list is saved even if resolving threw.
    /// </summary>
    private async Task LoadListAsync(string path)
    {
        var file = TemplateListFile.Load(path);
        if (file.Entries.Count == 0)
        {
            _owner.NotifyScoreboardTemplatesChanged();
            return;
        }
        ApplyList(file);
        try
        {
            await ResolveMissingTemplatesAsync(file, path);
        }
        catch
        {
        }
        AutoSave();
    }

    /// <summary>
    /// A null config from the data-source dialog means it was closed without a choice, so the row
    /// is left as it was.
    /// </summary>
    private async void OnRowExcelLoad(RowUi row)
    {
        var config = await DataSourceWindow.ShowAsync(this, row.Instance.DataSource,
            cfg => LoadRowAsync(row, cfg), false, true);
        if (config == null)
            return;
        row.ExcelName.Text = config.DisplayName;
        UpdateRowIndicator(row);
        RefreshRowOutput(row);
        AutoSave();
    }

    private async void OnRowExcelPointerPressed(RowUi row, PointerPressedEventArgs e)
    {
        var props = e.GetCurrentPoint(null).Properties;
        // Only Ctrl plus left click refreshes; any other press falls through to normal handling.
        if (!props.IsLeftButtonPressed || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return;
        // Marked handled before the await so the press does not bubble while the refresh runs.
        e.Handled = true;
        if (await row.Instance.RefreshDataAsync(false))
        {
            row.ExcelName.Text = row.Instance.DataSource?.DisplayName ?? "";
            UpdateRowIndicator(row);
            RefreshRowOutput(row);
        }
    }

    /// <summary>
    /// Same resolve loop for the auto-session list, saving only when at least one entry was
    /// relocated.
    /// </summary>
    private async Task ResolveAutoSessionMissingAsync(TemplateListFile file)
    {
        try
        {
            if (await ResolveMissingTemplatesAsync(file, TemplateListFile.AutoSessionPath))
                AutoSave();
        }
        catch
        {
        }
    }

    private async Task<bool> ResolveMissingTemplatesAsync(TemplateListFile file, string listPath)
    {
        string listFolder = TemplateListLocator.FolderOf(listPath);
        string? message = null;
        bool relocated = false;
        // Loops until no entry is missing or the user picks Continue; returns true if any entry was
        // relocated in any pass, so callers know to save.
        while (true)
        {
            var missing = MissingEntries(file);
            if (missing.Count == 0)
                return relocated;

            // Shows file names only, falling back to the stored path when no file name can be
            // taken from it.
            var names = missing.Select(e => Path.GetFileName(e.TemplatePath) ?? e.TemplatePath).ToList();
            var choice = await MissingTemplatesWindow.ShowAsync(this, names, file.Entries.Count, listFolder, message);
            if (choice == MissingTemplatesChoice.Continue)
                return relocated;

            // By default the search runs in the list's own folder; ChooseFolder replaces it with
            // the picked folder.
            string? searchFolder = listFolder;
            if (choice == MissingTemplatesChoice.ChooseFolder)
            {
                var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Select the folder that contains the templates",
                    AllowMultiple = false
                });
                // Cancelling the picker reopens the dialog with no message.
                if (folders.Count == 0)
                {
                    message = null;
                    continue;
                }
                searchFolder = folders[0].Path.LocalPath;
            }

            if (string.IsNullOrEmpty(searchFolder))
            {
                message = null;
                continue;
            }

            // Runs on a worker thread so the window stays responsive while folders are searched.
            int found = await Task.Run(() => TemplateListLocator.Relocate(missing, searchFolder));
            if (found > 0)
            {
                relocated = true;
                // Rows are rebuilt so relocated entries load from their new paths.
                ApplyList(file);
                message = null;
            }
            else
            {
                // This text is passed to the dialog on the next pass.
                message = "No matching template file was found in: " + searchFolder;
            }
        }
    }

    private async Task RestoreRowDataSourceAsync(RowUi row, DataSourceConfig config, int savedRow)
    {
        try
        {
            // An unavailable source is skipped quietly, leaving the row without data.
            if (!await DataSourceReader.IsAvailableAsync(config))
                return;
            await row.Instance.LoadDataSourceAsync(config);
            // The saved row is set only after the source has loaded, then pushed into the modules
            // before the display is refreshed.
            row.Instance.Excel.SetRow(savedRow);
            row.Instance.ApplyExcelToModules();
            row.ExcelName.Text = config.DisplayName;
            UpdateRowIndicator(row);
            RefreshRowOutput(row);
            // The list was saved before this restore finished, so save again to keep the source.
            AutoSave();
        }
        catch
        {
        }
    }
}
